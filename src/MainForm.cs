/*
 * Runs the main window of a hardware monitor built on an Open Hardware Monitor Computer. It opens
 * the sensor tree once, then a one-second UI timer drives Tick, which refreshes readings, runs the
 * active page's Update delegate, feeds the CSV logger and stamps the clock. Each page is a PageDef
 * whose Build delegate runs lazily on first selection; Build fills page-specific fields that the
 * matching Update reads, and those fields stay null until then. Memory speed, inventory,
 * benchmarks and drive scans run on background threads and hand their text back through
 * BeginInvoke. Changing the skin disposes the whole control tree and rebuilds it, keeping the
 * selected page and the logging state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using OpenHardwareMonitor.Hardware;

namespace RetroKelvinPro
{
    // ---------------------------------------------------------------------
    // MainForm — shell + pages. Polls OHM (0.8.0) once a second into the UI.
    // ---------------------------------------------------------------------
    class MainForm : Form
    {
        /// <summary>
        /// Opened in the constructor, read by every hardware helper below and closed when the form
        /// closes; every poll goes through SafePoll.
        /// </summary>
        private readonly Computer       _computer;
        /// <summary>
        /// Handed to Computer.Accept on each poll so the sensor readings are refreshed before any
        /// page reads them.
        /// </summary>
        private readonly UpdateVisitor  _visitor;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and may touch controls directly; it
        /// is paused during window moves and during RebuildUi.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// The list order is both the nav-button order and the index stored in each button's Tag,
        /// so SelectPage, NavClick and the nav Paint handler all rely on it.
        /// </summary>
        private readonly List<PageDef>  _pages = new List<PageDef>();
        private Panel _content;
        /// <summary>
        /// -1 means no page is selected yet; Tick checks the range before using it as an index into
        /// _pages.
        /// </summary>
        private int   _active = -1;
        private Label _clock;

        /// <summary>
        /// Volatile because the background clock thread reads it in a loop while the FormClosed
        /// handler writes it on the UI thread.
        /// </summary>
        private volatile bool _clockPolling = true;   // stops the background reader on close

        private ComboBox _skinBox;   // header skin switcher
        /// <summary>
        /// Counts polls whose exception was swallowed by SafePoll; when it is above zero the clock
        /// label appends the count.
        /// </summary>
        private int _pollFaults = 0;   // # times a hardware poll was skipped

        // ---------- Overview cards ----------
        private class OvCard
        {
            /// <summary>
            /// Temp stays null on the RAM card because MakeOvCard creates that metric only for CPU
            /// and GPU, so SetOv must check it.
            /// </summary>
            public Label Name, Usage, Clock, Temp;
            public Panel Bar, Track;
            public Color Accent;
        }
        /// <summary>
        /// These stay null until the Overview page is built, which is why UpdateOverview returns
        /// early when _ovCpu is null.
        /// </summary>
        private OvCard _ovCpu, _ovGpu, _ovRam;

        /// <summary>
        /// Set from the background thread in the constructor; null means no speed is known yet and
        /// the RAM card shows a dash.
        /// </summary>
        internal string _ramSpeedText;   // measured or SPD memory speed
        /// <summary>
        /// When non-null this text replaces the highest sensor clock on the CPU card, and the
        /// background loop rewrites it every two seconds.
        /// </summary>
        internal string _cpuClockText;   // measured CPU clock

        // ---------- “All sensors” ----------
        private Label _sensorsLabel;

        // ---------- “Fans” ----------
        private Label _fansLabel;

        // ---------- “Bottleneck” ----------
        private Button _bnStart;
        /// <summary>
        /// The selected index maps to the seconds table in BnToggle, so the item order here must
        /// match that table.
        /// </summary>
        private ComboBox _bnDur;
        private Label _bnStatus, _bnVerdict;
        /// <summary>
        /// True only between Start and either the countdown reaching zero or a Stop click;
        /// UpdateBottleneck samples only while it is set.
        /// </summary>
        private bool _bnRunning;
        /// <summary>
        /// _bnTotal is the chosen length in seconds and _bnLeft counts down by one per sampled
        /// tick, so their difference is the time actually captured.
        /// </summary>
        private int _bnLeft, _bnTotal;
        /// <summary>
        /// The three sample lists grow together, one entry each per sampled tick, so index i in
        /// every list describes the same second.
        /// </summary>
        private List<float> _bnCpu = new List<float>();
        private List<float> _bnGpu = new List<float>();
        private List<float> _bnBusiestCore = new List<float>();

        // ---------- “Long-time logging” ----------
        private TextBox _logFolder;
        private Button  _logBrowse, _logToggle;
        private Label   _logStatus, _logPreview;
        /// <summary>
        /// Outlives a skin rebuild; BuildLogging reads it to label the toggle button and status on
        /// the rebuilt page.
        /// </summary>
        private bool     _logging;
        private string   _logPath;
        /// <summary>
        /// Time of the next row. LogToggle sets it to now, so the first heartbeat after starting
        /// writes a row at once, and each write moves it forward by the interval.
        /// </summary>
        private DateTime _logNext = DateTime.MinValue;
        /// <summary>
        /// Reset to zero on each start and shown in the status text after every successful append
        /// and on stop.
        /// </summary>
        private int      _logRows;

        // ---------- “Memory bench” ----------
        private Button _mbRun;
        private Label _mbStatus, _mbResult;
        /// <summary>
        /// Guards against starting a second run while the worker thread is busy; only the
        /// BeginInvoke callback clears it.
        /// </summary>
        private bool _mbBusy;

        // ---------- "Disk bench" ----------
        private ComboBox _dbDrive;
        private Button _dbRun;
        private Label _dbStatus, _dbResult;
        /// <summary>
        /// Same re-entry guard as the memory bench, cleared on the UI thread when the disk worker
        /// reports back.
        /// </summary>
        private bool _dbBusy;

        // ---------- "Drive Health" ----------
        private Label _smartLabel;
        private Button _smartRun;
        /// <summary>
        /// Blocks a second scan until the current scan thread has posted its result.
        /// </summary>
        private bool _smartBusy;

        /// <summary>
        /// The order matters: the skin is set before any control is made, because every colour and
        /// font is read from Skin; the sensor tree is opened and polled before the pages are built;
        /// and the pages are registered before the shell creates nav buttons from them.
        /// </summary>
        public MainForm()
        {
            // honour the saved skin
            Skin.Current = Themes.ByName(Settings.LoadSkin());

            Text = "RetroKelvin PRO";
            LoadAppIcon();
            BackColor = Skin.Bg;
            ForeColor = Skin.Text;
            Font      = Skin.F(8.25f);
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(760, 620);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(880, 660);
            // Dpi scaling lets Windows Forms rescale the fixed pixel sizes set above when the
            // system DPI differs.
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;

            _visitor = new UpdateVisitor();
            _computer = new Computer();
            _computer.CPUEnabled  = true;
            _computer.GPUEnabled  = true;
            _computer.RAMEnabled  = true;
            _computer.MainboardEnabled = true;   // motherboard / VRM / chipset temps
            _computer.FanControllerEnabled = true; // SuperIO fan chips (W83627HF etc.)
            _computer.HDDEnabled = true;         // drive temperatures
            // Open must come before SafePoll, because Accept needs the enabled hardware groups to
            // already be opened.
            _computer.Open();
            SafePoll();   // settle OHM's sensor list before building static info

            // RegisterPages fills _pages, BuildShell creates one nav button per entry, and
            // SelectPage(0) needs those buttons, so these three calls cannot be reordered.
            RegisterPages();
            BuildShell();
            SelectPage(0);

            // Background-read measured CPU clock + RAM speed.
            new System.Threading.Thread(delegate ()
            {
                // One-shot read on the background thread. The measured memory clock is used when
                // Fsb reports Ok; otherwise it falls back to the first module's SPD speed text,
                // and only when that text is non-empty. Any exception is swallowed so the clock
                // loop below still runs.
                try
                {
                    Fsb.Info info = Fsb.Compute();
                    if (info.CpuMHz > 0) _cpuClockText = (int)Math.Round(info.CpuMHz) + " MHz";
                    if (info.Ok) _ramSpeedText = (int)Math.Round(info.MemMHz) + " MHz";
                    else
                    {
                        var modules = Spd.ReadAll();
                        if (modules.Count > 0 && modules[0].SpeedShort != "") _ramSpeedText = modules[0].SpeedShort;
                    }
                } catch { }
                // Refreshes the CPU clock text every two seconds until the form closes. The flag
                // is checked again after the sleep so a close during the sleep skips the last
                // measurement, and the thread is a background thread, so it never keeps the
                // process alive.
                while (_clockPolling)
                {
                    System.Threading.Thread.Sleep(2000);
                    if (!_clockPolling) return;
                    try
                    {
                        double mhz = Tsc.MeasureMHzQuick();
                        if (mhz > 0) _cpuClockText = (int)Math.Round(mhz) + " MHz";
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
            // A 1000 ms interval is the one-second rate the rest of the code assumes: the
            // bottleneck countdown and the log interval both count Ticks or wall time against it.
            _timer.Interval = 1000;
            _timer.Tick += Tick;
            _timer.Start();

            // The close sequence stops the clock thread's loop first, then the timer so no Tick
            // reaches the sensor tree after Close, then logging, and finally the tree itself; each
            // step is wrapped so one failure cannot skip the later ones.
            FormClosed += delegate
            {
                _clockPolling = false;
                try { _timer.Stop(); } catch { }   // stop the UI timer before
                try { StopLogging(); } catch { }   // touching OHM
                try { _computer.Close(); } catch { }
            };
        }

        /* ------------------------------------------------------------ */
        /*  Pages                                                       */
        /* ------------------------------------------------------------ */
        private void RegisterPages()
        {
            // Pages without an Update delegate (System Details, Memory Bench, Disk Bench, Drive
            // Health) are static once built, because Tick skips a null Update; Long Logging has a
            // no-op Update since its writes run from LoggingHeartbeat on every tick anyway.
            _pages.Add(new PageDef { Name = "Overview",      Accent = Skin.Cpu, Icon = Glyph.Gauge,
                Build = BuildOverview,  Update = UpdateOverview });
            _pages.Add(new PageDef { Name = "System Details",    Accent = Skin.Head,   Icon = Glyph.Info,
                Build = BuildSummary });
            _pages.Add(new PageDef { Name = "All Sensors",   Accent = Skin.Temp,    Icon = Glyph.Thermo,
                Build = BuildSensors,   Update = UpdateSensors });
            _pages.Add(new PageDef { Name = "Fans",          Accent = Skin.Gpu,     Icon = Glyph.Fan,
                Build = BuildFans,      Update = UpdateFans });
            _pages.Add(new PageDef { Name = "Bottleneck",    Accent = Skin.Violet,  Icon = Glyph.Bars,
                Build = BuildBottleneck, Update = UpdateBottleneck });
            _pages.Add(new PageDef { Name = "Memory Bench",  Accent = Skin.Ram,     Icon = Glyph.Ram,
                Build = BuildMemBench });
            _pages.Add(new PageDef { Name = "Disk Bench",    Accent = Skin.Ram,     Icon = Glyph.Disk,
                Build = BuildDiskBench });
            _pages.Add(new PageDef { Name = "Drive Health",  Accent = Skin.Good,    Icon = Glyph.Heart,
                Build = BuildSmart });
            _pages.Add(new PageDef { Name = "Long Logging",  Accent = Skin.Warn,    Icon = Glyph.Chart,
                Build = BuildLogging,   Update = UpdateLogging });
        }

        /// <summary>
        /// The content panel is brought to the front so it is docked last and Fill takes only the
        /// width left after the 172-pixel nav; without that it could lie under the nav.
        /// </summary>
        private void BuildShell()
        {
            // Left navigation
            Panel nav = new Panel();
            nav.Dock = DockStyle.Left;
            nav.Width = 172;
            nav.BackColor = Skin.Nav;
            Controls.Add(nav);

            // Content area
            _content = new Panel();
            _content.Dock = DockStyle.Fill;
            _content.BackColor = Skin.Bg;
            Controls.Add(_content);
            _content.BringToFront();

            // Logo / wordmark in the nav header
            Label logo = new Label();
            logo.Text = "RETROKELVIN";
            logo.Font = Skin.FB(12f);
            logo.ForeColor = Skin.Text;
            logo.AutoSize = true;
            logo.Location = new Point(14, 12);
            nav.Controls.Add(logo);
            Label pro = new Label();
            pro.Text = "PRO";
            pro.Font = Skin.FB(11f);
            pro.ForeColor = Skin.Cpu;
            pro.AutoSize = true;
            pro.Location = new Point(15, 31);
            nav.Controls.Add(pro);
            // Nav buttons start at y 62, below the two-line wordmark, and stack at 32 pixels each,
            // the same as the button height.
            int yy = 62;
            for (int pi = 0; pi < _pages.Count; pi++)
            {
                PageDef page = _pages[pi];
                Button b = new Button();
                b.Text = page.Name;
                // The Tag holds the page index; NavClick and the Paint handler both cast it back
                // to int, so it must stay an int.
                b.Tag = pi;
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
                b.TextAlign = ContentAlignment.MiddleLeft;
                b.Padding = new Padding(38, 0, 0, 0);
                b.Font = Skin.F(9.5f);
                b.ForeColor = Skin.Sub;
                b.BackColor = Skin.Nav;
                b.Size = new Size(172, 32);
                b.Location = new Point(0, yy);
                b.Cursor = Cursors.Hand;
                b.Click += NavClick;
                Glyph gl = page.Icon;
                Color ac = page.Accent;
                // gl and ac are copied into loop-body locals so each Paint handler draws its own
                // page's icon and accent rather than values from a later iteration.
                b.Paint += delegate(object s, PaintEventArgs pe)
                {
                    Button bb = (Button)s;
                    bool sel = (int)bb.Tag == _active;
                    // A selected icon is white in the native skin and the page accent otherwise;
                    // an unselected one always uses Skin.Sub, matching the text colours set in
                    // SelectPage.
                    Color gc = sel ? Skin.Native ? Color.White : ac : Skin.Sub;
                    // The icon is 17 pixels square at x 12 and centred vertically: on a 32-pixel
                    // button the top is (32 - 17) / 2 = 7.5.
                    Icons.Draw(pe.Graphics, gl,
                        new RectangleF(12, (bb.Height - 17) / 2f, 17, 17), gc, 1.5f);
                };
                nav.Controls.Add(b);
                page.NavButton = b;
                yy += 32;
            }

            // Footer in the nav: live updated stamp + skin switcher.
            Panel foot = new Panel();
            foot.Dock = DockStyle.Bottom;
            foot.Height = 88;
            foot.BackColor = Skin.Nav;
            nav.Controls.Add(foot);
            foot.BringToFront();
            _clock = new Label();
            _clock.AutoSize = false;
            _clock.Location = new Point(0, 2);
            _clock.Size = new Size(172, 30);
            _clock.TextAlign = ContentAlignment.MiddleLeft;
            _clock.Padding = new Padding(14, 0, 6, 0);
            _clock.ForeColor = Skin.Faint;
            _clock.Font = Skin.F(7.5f);
            _clock.Text = "starting…";
            foot.Controls.Add(_clock);

            Label lblSkin = new Label();
            lblSkin.Text = "Skin";
            lblSkin.AutoSize = true;
            lblSkin.ForeColor = Skin.Sub;
            lblSkin.Font = Skin.F(8f);
            lblSkin.Location = new Point(14, 40);
            foot.Controls.Add(lblSkin);
            _skinBox = new ComboBox();
            _skinBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _skinBox.FlatStyle = Skin.Native ? FlatStyle.System : FlatStyle.Flat;
            _skinBox.Location = new Point(44, 38);
            // Fills the nav after the label and margins: 172 - 58 = 114 pixels wide.
            _skinBox.Width = nav.Width - 58;
            _skinBox.BackColor = Skin.Card;
            _skinBox.ForeColor = Skin.Text;
            foreach (Theme t in Themes.All) _skinBox.Items.Add(t.Name);
            // The current skin is selected before the handler is attached, so filling the list
            // never triggers SkinChanged or a rebuild.
            _skinBox.SelectedItem = Skin.Current.Name;
            _skinBox.SelectedIndexChanged += SkinChanged;
            foot.Controls.Add(_skinBox);

            // Copyright + library notices
            Label lblCopy = new Label();
            lblCopy.Text = "© 2026 Alex Sample  ·  Licenses";
            lblCopy.AutoSize = true;
            lblCopy.ForeColor = Skin.Faint;
            lblCopy.Font = Skin.F(7f);
            lblCopy.Location = new Point(14, 68);
            lblCopy.Cursor = Cursors.Hand;
            // Clicking the footer text opens the notices window; the label has no other action.
            lblCopy.Click += delegate { ShowLicenses(); };
            foot.Controls.Add(lblCopy);
        }

        // shows the embedded THIRD-PARTY-NOTICES.txt in a small resizable window
        void ShowLicenses()
        {
            // This default is shown when no matching resource exists or reading it throws.
            string txt = "Third-party notices are unavailable.";
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                string res = null;
                // Matched by suffix, case-insensitively, because manifest resource names normally
                // carry a namespace prefix in front of the file name.
                foreach (string n in asm.GetManifestResourceNames())
                    if (n.EndsWith("THIRD-PARTY-NOTICES.txt", StringComparison.OrdinalIgnoreCase)) { res = n; break; }
                if (res != null)
                {
                    using (var s = asm.GetManifestResourceStream(res))
                    { if (s != null) using (var r = new System.IO.StreamReader(s)) txt = r.ReadToEnd(); }
                }
            }
            catch { }

            Form f = new Form();
            f.Text = "RetroKelvin PRO — Licenses";
            f.StartPosition = FormStartPosition.CenterParent;
            f.Size = new Size(660, 520);
            f.BackColor = Skin.Bg;
            f.ForeColor = Skin.Text;
            f.MinimizeBox = false; f.MaximizeBox = false;
            try { f.Icon = this.Icon; } catch { }

            TextBox tb = new TextBox();
            tb.Multiline = true; tb.ReadOnly = true;
            tb.ScrollBars = ScrollBars.Vertical; tb.Dock = DockStyle.Fill;
            tb.WordWrap = false; tb.Font = Skin.M(8.25f);
            tb.BackColor = Skin.Card; tb.ForeColor = Skin.Text;
            tb.BorderStyle = Skin.Native ? BorderStyle.Fixed3D : BorderStyle.None;
            // Line endings are first collapsed to LF so existing CRLF pairs are not doubled, then
            // expanded to CRLF, which a multiline TextBox needs to break lines.
            tb.Text = txt.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // An empty selection at the start avoids the whole text showing as selected when the
            // box gets focus.
            tb.Select(0, 0);
            f.Controls.Add(tb);

            Panel bot = new Panel();
            bot.Dock = DockStyle.Bottom; bot.Height = 44; bot.BackColor = Skin.Bg;
            bot.Width = f.ClientSize.Width;
            Button close = new Button();
            close.Text = "Close"; close.Size = new Size(90, 26);
            close.Location = new Point(f.ClientSize.Width - 106, 8);
            close.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            close.FlatStyle = Skin.Native ? FlatStyle.System : FlatStyle.Flat;
            close.BackColor = Skin.Card; close.ForeColor = Skin.Text;
            close.Click += delegate { f.Close(); };
            bot.Controls.Add(close);
            f.Controls.Add(bot);
            f.AcceptButton = close;
            // A modal form is not disposed by ShowDialog, so the finally disposes it; the inner
            // catch keeps a dialog failure from reaching the caller.
            try { try { f.ShowDialog(this); } catch { } } finally { f.Dispose(); }
        }

        /* ---- Skin switcher (PRO only) ---------------------------------- */
        void SkinChanged(object sender, EventArgs e)
        {
            // A null selection is ignored, and choosing the skin already in use returns before
            // saving or rebuilding, since the rebuild throws away every page.
            if (_skinBox.SelectedItem == null) return;
            Theme t = Themes.ByName(_skinBox.SelectedItem.ToString());
            if (t == Skin.Current) return;
            Skin.Current = t;
            Settings.SaveSkin(t.Name);
            RebuildUi();
        }

        // Throw away every page and the whole shell, restore theme defaults, rebuild.
        void RebuildUi()
        {
            // The timer stops first so no Tick touches controls while they are being disposed.
            // Resetting Root, Built and NavButton makes SelectPage build each page afresh; fields
            // such as _ovCpu still point at disposed controls until their page is built again, and
            // Tick only updates the active page, which SelectPage(keep) rebuilds before the timer
            // restarts.
            _timer.Stop();
            SuspendLayout();
            int keep = _active < 0 ? 0 : _active;
            foreach (PageDef p in _pages)
            {
                p.Root = null; p.Built = false; p.NavButton = null;
            }
            _active = -1;
            // The log folder box is taken off its page first, so logging keeps writing to its
            // folder and BuildLogging puts it back on the rebuilt page.
            if (_logFolder != null && _logFolder.Parent != null) _logFolder.Parent.Controls.Remove(_logFolder);
            // Removing from the end keeps the remaining indices valid while the collection
            // shrinks.
            for (int i = Controls.Count - 1; i >= 0; i--)
            {
                Control c = Controls[i];
                Controls.RemoveAt(i);
                c.Dispose();
            }
            BackColor = Skin.Bg;
            ForeColor = Skin.Text;
            // The form's own colours and font are reset from the new skin so child controls that
            // inherit them pick up the change.
            Font = Skin.F(8.25f);
            BuildShell();
            ResumeLayout(true);
            SelectPage(keep);
            _timer.Start();
        }

        // Classic look = standard WinForms controls + sunken inputs.
        private void ApplyNative(Control parent)
        {
            // Only the classic skin changes anything; the recursion reaches controls nested inside
            // cards and host panels, not only direct children.
            if (!Skin.Native) return;
            foreach (Control c in parent.Controls)
            {
                if (c is Button button)
                {
                    button.FlatStyle = FlatStyle.System;
                    button.UseVisualStyleBackColor = true;
                }
                else if (c is ComboBox combo)
                {
                    combo.FlatStyle = FlatStyle.System;
                }
                else if (c is TextBox box)
                {
                    box.BorderStyle = BorderStyle.Fixed3D;
                }
                ApplyNative(c);
            }
        }

        private void NavClick(object sender, EventArgs e)
        {
            Button b = sender as Button;
            // The cast relies on the int index stored in the Tag by BuildShell.
            if (b != null) SelectPage((int)b.Tag);
        }

        private void SelectPage(int index)
        {
            // Out-of-range indexes, including one from an outside caller, are ignored rather than
            // thrown.
            if (index < 0 || index >= _pages.Count) return;
            _active = index;
            for (int i = 0; i < _pages.Count; i++)
            {
                PageDef p = _pages[i];
                bool sel = i == index;
                p.NavButton.ForeColor = sel ? (Skin.Native ? Color.White : Skin.Text) : Skin.Sub;
                p.NavButton.BackColor = sel ? Skin.NavSel : Skin.Nav;
                // A new Font is created on each selection for every nav button; the old one is
                // disposed.
                Font oldFont = p.NavButton.Font;
                p.NavButton.Font = new Font(Skin.Ui, 9.5f, sel ? FontStyle.Bold : FontStyle.Regular);
                oldFont.Dispose();
            }
            // build lazily on first visit
            PageDef page = _pages[index];
            // Built is set even when Build throws, so a failing page keeps showing its error text
            // and is not rebuilt on each visit; only a skin rebuild retries it.
            if (!page.Built)
            {
                Panel root = new Panel();
                root.Dock = DockStyle.Fill;
                root.BackColor = Skin.Bg;
                root.AutoScroll = true;
                root.Padding = new Padding(18, 16, 18, 16);
                _content.Controls.Add(root);
                page.Root = root;
                try
                {
                    page.Build(root);
                    ApplyNative(root);
                }
                catch (Exception ex)
                {
                    // A build failure must never close the form (it looks like a
                    // crash). Show the error on the page instead.
                    ShowPageError(root, ex);
                }
                page.Built = true;
            }
            // Every other built page root is hidden so only the selected page's panel shows inside
            // the content area.
            foreach (PageDef p in _pages)
                if (p.Root != null) p.Root.Visible = (p == page);
            page.Root.BringToFront();
        }

        // lets an outside caller jump to a page without clicking it
        public void SelectPageForShot(int index) { SelectPage(index); }

        /// <summary>
        /// Only the exception message is shown, wrapped at 600 pixels, in the page's own panel so
        /// the rest of the form keeps working.
        /// </summary>
        private static void ShowPageError(Panel root, Exception ex)
        {
            Label lbl = new Label();
            lbl.AutoSize = true;
            lbl.MaximumSize = new Size(600, 0);
            lbl.ForeColor = Skin.Bad;
            lbl.Font = Skin.M(9f);
            lbl.Text = "This view hit an error:\r\n\r\n" + ex.Message;
            root.Controls.Add(lbl);
        }

        /* ------------------------------------------------------------ */
        /*  Polling                                                     */
        /* ------------------------------------------------------------ */
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        private void SafePoll()
        {
            // Belt-and-braces: a transient hardware read must NEVER close the app.
            try { _computer.Accept(_visitor); }
            catch { _pollFaults++; }
        }

        /// <summary>
        /// Polling comes first so the page Update and the logger read fresh values. Each later step
        /// has its own catch so a failing page update cannot stop the log heartbeat or the clock
        /// stamp.
        /// </summary>
        private void Tick(object sender, EventArgs e)
        {
            SafePoll();
            if (_active >= 0 && _active < _pages.Count)
            {
                PageDef p = _pages[_active];
                if (p.Update != null) { try { p.Update(); } catch { } }
            }
            try { LoggingHeartbeat(); } catch { }   // background telemetry logger
            if (_clock != null)
                _clock.Text = "Updated " + DateTime.Now.ToString("HH:mm:ss") + "\r\n" +
                              "refresh 1s · OHM 0.8.0" +
                              (_pollFaults > 0 ? "  (" + _pollFaults + " skipped)" : "");
        }

        // pause the 1 Hz poll while the window is being moved or resized
        protected override void WndProc(ref Message m)
        {
            // Polling stops while Windows runs a move or resize loop and restarts when the loop
            // ends.
            if (m.Msg == 0x0231 /*WM_ENTERSIZEMOVE*/) _timer.Stop();
            else if (m.Msg == 0x0232 /*WM_EXITSIZEMOVE*/) _timer.Start();
            base.WndProc(ref m);
        }

        /// <summary>
        /// The icon comes from an embedded resource found by suffix; if none exists or loading
        /// fails the form keeps its default icon.
        /// </summary>
        private void LoadAppIcon()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                string res = null;
                foreach (string n in asm.GetManifestResourceNames())
                    if (n.EndsWith("appicon.ico", StringComparison.OrdinalIgnoreCase)) { res = n; break; }
                if (res != null)
                {
                    using (var s = asm.GetManifestResourceStream(res))
                    { if (s != null) Icon = new Icon(s); }
                }
            }
            catch { }
        }

        /* ------------------------------------------------------------ */
        /*  Hardware helpers                                            */
        /* ------------------------------------------------------------ */
        internal IHardware FindHardware(HardwareType t)
        {
            // Only top-level hardware is searched and the first match of the type wins, so
            // SubHardware is never considered here.
            foreach (IHardware hw in _computer.Hardware)
                if (hw.HardwareType == t) return hw;
            return null;
        }

        // Prefer an NVIDIA GPU, then an ATI one.
        internal IHardware FindGpu()
        {
            // NVIDIA ranks 2 and ATI 1; the strict comparison means that among two cards of the
            // same rank the first listed is kept, and the result is null when neither kind is
            // present.
            IHardware best = null;
            int bestRank = -1;
            foreach (IHardware hw in _computer.Hardware)
            {
                int rank;
                if (hw.HardwareType == HardwareType.GpuNvidia) rank = 2;
                else if (hw.HardwareType == HardwareType.GpuAti) rank = 1;
                else continue;
                if (rank > bestRank) { best = hw; bestRank = rank; }
            }
            return best;
        }

        /// <summary>
        /// The name must match exactly and case-sensitively; a matching sensor with no value is
        /// skipped, so a later sensor of the same name can still answer.
        /// </summary>
        internal static float? Named(IHardware hw, SensorType type, string name)
        {
            if (hw == null) return null;
            foreach (ISensor s in hw.Sensors)
                if (s.SensorType == type && s.Name == name && s.Value != null) return s.Value;
            return null;
        }

        /// <summary>
        /// Returns the largest non-null reading of the type, or null when the hardware is null or
        /// has no such reading.
        /// </summary>
        internal static float? MaxOf(IHardware hw, SensorType type)
        {
            if (hw == null) return null;
            float? best = null;
            foreach (ISensor s in hw.Sensors)
                if (s.SensorType == type && s.Value != null)
                    if (best == null || s.Value.Value > best.Value) best = s.Value;
            return best;
        }

        // Highest *core* clock, ignoring the FSB/memory-bus sensors (OHM names
        // the FSB sensor "Bus Speed", never "Core #n", so those are excluded).
        internal static float? MaxClock(IHardware hw)
        {
            // Any clock whose name contains "Bus", in any case, is skipped before taking the
            // maximum.
            if (hw == null) return null;
            float? best = null;
            foreach (ISensor s in hw.Sensors)
            {
                if (s.SensorType != SensorType.Clock || s.Value == null) continue;
                if (s.Name.IndexOf("Bus", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (best == null || s.Value.Value > best.Value) best = s.Value;
            }
            return best;
        }

        // genuine CPU die temperature only — never a motherboard/cooler sensor
        internal static float? CpuTemp(IHardware hw)
        {
            // Three steps: the exact "CPU Package" sensor, then the first temperature whose name
            // contains "Package" in any case, then the highest temperature on the node. A null
            // node ends up null through Named and MaxOf.
            float? exact = Named(hw, SensorType.Temperature, "CPU Package");
            if (exact != null) return exact;
            if (hw != null)
                foreach (ISensor s in hw.Sensors)
                    if (s.SensorType == SensorType.Temperature &&
                        s.Name.IndexOf("Package", StringComparison.OrdinalIgnoreCase) >= 0
                        && s.Value != null) return s.Value;
            // Older CPUs have no "Package" sensor: take the highest temperature
            // shown on the CPU hardware node.
            return MaxOf(hw, SensorType.Temperature);
        }

        /// <summary>
        /// Enumerates only the top-level hardware; the callers that need child nodes recurse into
        /// SubHardware themselves.
        /// </summary>
        internal IEnumerable<IHardware> AllHardware() { return _computer.Hardware; }

        /// <summary>
        /// Math.Round on the float uses the double overload, which rounds halves to even: 42.5
        /// gives "42 %" and 43.5 gives "44 %". The same holds for Mhz and Deg, and each shows a
        /// dash for null.
        /// </summary>
        internal static string Pct(float? v)  { return v == null ? "—" : Math.Round(v.Value).ToString(System.Globalization.CultureInfo.InvariantCulture) + " %"; }
        internal static string Mhz(float? v)  { return v == null ? "—" : Math.Round(v.Value).ToString(System.Globalization.CultureInfo.InvariantCulture) + " MHz"; }
        internal static string Deg(float? v)  { return v == null ? "—" : Math.Round(v.Value).ToString(System.Globalization.CultureInfo.InvariantCulture) + " °C"; }

        // panel helper: an accent-edged card
        internal static Panel Card(Control parent, string title, Color accent, ref int y, int width, int height)
        {
            // The card is placed at the caller's y with a 4-pixel accent strip down its left edge,
            // and y then moves past it plus a 12-pixel gap: y 26 with height 150 leaves y at 188.
            // An empty title adds no label.
            Panel p = new Panel();
            p.Location = new Point(0, y);
            p.Size = new Size(width, height);
            p.BackColor = Skin.Card;
            parent.Controls.Add(p);
            Panel rule = new Panel();
            rule.BackColor = accent;
            rule.Location = new Point(0, 0);
            rule.Size = new Size(4, height);
            p.Controls.Add(rule);
            if (!string.IsNullOrEmpty(title))
            {
                Label t = new Label();
                t.Text = title;
                t.Font = Skin.FB(9f);
                t.ForeColor = accent;
                t.AutoSize = true;
                t.Location = new Point(16, 10);
                p.Controls.Add(t);
            }
            y += height + 12;
            return p;
        }

        /// <summary>
        /// The text is upper-cased and y moves down a fixed 26 pixels whatever the font height.
        /// </summary>
        internal static Label SectionHeader(Control parent, string text, Color color, ref int y)
        {
            Label l = new Label();
            l.Text = text.ToUpperInvariant();
            l.Font = Skin.FB(9f);
            l.ForeColor = color;
            l.AutoSize = true;
            l.Location = new Point(2, y);
            parent.Controls.Add(l);
            y += 26;
            return l;
        }
        /* ------------------------------------------------------------ */
        /*  Overview                                                    */
        /* ------------------------------------------------------------ */
        private void BuildOverview(Panel root)
        {
            // The width subtracts 36 for the root panel's 18-pixel left and right padding, and the
            // three cards stack using the shared y.
            int y = 0;
            int w = root.ClientSize.Width - 36;
            SectionHeader(root, "Live overview", Skin.Cpu, ref y);
            _ovCpu = MakeOvCard(root, "CPU", Skin.Cpu, ref y, w);
            _ovGpu = MakeOvCard(root, "GPU", Skin.Gpu, ref y, w);
            _ovRam = MakeOvCard(root, "RAM", Skin.Ram, ref y, w);
            // Filling the cards right away avoids dashes until the next Tick.
            UpdateOverview();
        }

        // Overview card with a faint device watermark (PRO X-ray style).
        private OvCard MakeOvCard(Panel parent, string tag, Color accent, ref int y, int width)
        {
            // An empty title is passed so Card adds no title label; the device tag and name labels
            // are placed here instead.
            Panel card = Card(parent, "", accent, ref y, width, 150);
            card.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            OvCard c = new OvCard();
            c.Accent = accent;
            Glyph wm = tag == "CPU" ? Glyph.Chip : tag == "GPU" ? Glyph.Gpu : Glyph.Ram;
            card.Paint += delegate(object s, PaintEventArgs pe)
            {
                Panel pp = (Panel)s;
                Icons.Watermark(pe.Graphics, wm, pp.ClientSize, accent);
            };
            Label l1 = new Label();
            l1.Text = tag;
            l1.Font = Skin.FB(9f);
            l1.ForeColor = accent;
            l1.AutoSize = true;
            l1.Location = new Point(20, 12);
            card.Controls.Add(l1);
            c.Name = new Label();
            c.Name.Text = "";
            c.Name.Font = Skin.F(9f);
            c.Name.ForeColor = Skin.Sub;
            c.Name.AutoSize = true;
            c.Name.MaximumSize = new Size(width - 80, 0);
            c.Name.Location = new Point(62, 13);
            card.Controls.Add(c.Name);

            // three big numbers — spread across the full card width
            int mx = 24;
            // The inner width is split into three columns after a 24-pixel margin on each side:
            // width 600 gives mw = 184 and columns at x 24, 208 and 392.
            int mw = (width - mx * 2) / 3;
            c.Usage = OvMetric(card, "Usage", mx);
            c.Clock = OvMetric(card, tag == "RAM" ? "Speed" : "Clock", mx + mw);
            // The RAM card gets only two metrics; its middle column is captioned Speed instead of
            // Clock.
            if (tag != "RAM") c.Temp = OvMetric(card, "Temp", mx + mw * 2);

            // usage bar
            Panel track = new Panel();
            track.BackColor = Skin.Track;
            // The track sits 20 pixels in and near the bottom of the 150-pixel card, and its right
            // anchor stretches it with the card.
            track.Location = new Point(20, 130);
            track.Size = new Size(width - 40, 6);
            track.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            card.Controls.Add(track);
            c.Track = track;
            Panel bar = new Panel();
            bar.BackColor = accent;
            bar.Location = new Point(0, 0);
            // The bar starts at zero width; SetOv sets its width from the load each update.
            bar.Size = new Size(0, 6);
            track.Controls.Add(bar);
            c.Bar = bar;

            return c;
        }

        /// <summary>
        /// The caption goes at y 50 and the value one pixel further left at y 72; only the value
        /// label is returned, since the caption never changes.
        /// </summary>
        private Label OvMetric(Panel parent, string caption, int x)
        {
            Label cap = new Label();
            cap.Text = caption.ToUpperInvariant();
            cap.Font = Skin.F(7.5f);
            cap.ForeColor = Skin.Sub;
            cap.AutoSize = true;
            cap.Location = new Point(x, 50);
            parent.Controls.Add(cap);
            Label val = new Label();
            val.Text = "—";
            val.Font = Skin.FB(14f);
            val.ForeColor = Skin.Text;
            val.AutoSize = true;
            val.Location = new Point(x - 1, 72);
            parent.Controls.Add(val);
            return val;
        }

        private void UpdateOverview()
        {
            // Nothing to update until BuildOverview has created the cards.
            if (_ovCpu == null) return;
            IHardware cpu = FindHardware(HardwareType.CPU);
            IHardware gpu = FindGpu();
            IHardware ram = FindHardware(HardwareType.RAM);

            if (cpu != null)
            {
                // The CPU name is written only once, while the label is still empty.
                if (_ovCpu.Name.Text == "") _ovCpu.Name.Text = cpu.Name;
                float? use = Named(cpu, SensorType.Load, "CPU Total");
                if (use == null) use = MaxOf(cpu, SensorType.Load);
                float? mhz = MaxClock(cpu);
                // prefer the measured live CPU clock when available
                string mhzText = _cpuClockText != null ? _cpuClockText : (mhz != null ? Mhz(mhz) : "—");
                SetOv(_ovCpu, Pct(use), mhzText, Deg(CpuTempAnywhere()), use);
            }
            if (gpu != null)
            {
                // Unlike the CPU card, the GPU name is written on every update.
                _ovGpu.Name.Text = gpu.Name;
                float? use = Named(gpu, SensorType.Load, "GPU Core");
                if (use == null) use = MaxOf(gpu, SensorType.Load);
                float? mhz = Named(gpu, SensorType.Clock, "GPU Core");
                if (mhz == null) mhz = MaxOf(gpu, SensorType.Clock);
                float? tmp = Named(gpu, SensorType.Temperature, "GPU Core");
                if (tmp == null) tmp = MaxOf(gpu, SensorType.Temperature);
                SetOv(_ovGpu, Pct(use), Mhz(mhz), Deg(tmp), use);
            }
            if (ram != null)
            {
                // Card title: used / total memory in GB; usage from the same figures.
                float? used = Named(ram, SensorType.Data, "Used Memory");
                float? avail = Named(ram, SensorType.Data, "Available Memory");
                float? use = null;
                if (used != null && avail != null)
                {
                    float total = used.Value + avail.Value;
                    if (total > 0) use = used.Value / total * 100f;
                    _ovRam.Name.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0} / {1:0.0} GB", used.Value, total);
                }
                if (use == null) use = Named(ram, SensorType.Load, "Memory");
                // highest RAM temperature, if any is reported
                float? ramTmp = MaxOf(ram, SensorType.Temperature);
                // The middle figure is the memory speed text from the background thread, or a dash
                // until it arrives.
                SetOv(_ovRam, Pct(use), _ramSpeedText != null ? _ramSpeedText : "—", Deg(ramTmp), use);
            }
        }

        /// <summary>
        /// The load is clamped to 0–100 before scaling the bar: a 520-pixel track at 75 % gives a
        /// 390-pixel bar, and a null load gives an empty bar.
        /// </summary>
        private void SetOv(OvCard c, string usage, string mid, string temp, float? loadPct)
        {
            c.Usage.Text = usage;
            c.Clock.Text = mid;
            if (c.Temp != null) c.Temp.Text = temp;
            float pct = loadPct == null ? 0f : loadPct.Value;
            if (pct < 0) pct = 0;
            if (pct > 100) pct = 100;
            c.Bar.Width = (int)(c.Track.Width * (pct / 100f));
        }

        // temp hunt used by the Overview when the CPU hardware node has none
        private float? CpuTempAnywhere()
        {
            // The CPU node is tried first; otherwise every hardware tree is searched depth-first
            // for a temperature whose name contains "CPU", and the first one found is returned.
            float? t = CpuTemp(FindHardware(HardwareType.CPU));
            if (t != null) return t;
            foreach (IHardware hw in AllHardware())
            {
                float? s = FindTempNamed(hw, "CPU");
                if (s != null) return s;
            }
            return null;
        }
        /// <summary>
        /// A node's own sensors are checked before its SubHardware, and the first match ends the
        /// search.
        /// </summary>
        private static float? FindTempNamed(IHardware hw, string name)
        {
            foreach (ISensor s in hw.Sensors)
                if (s.SensorType == SensorType.Temperature && s.Value != null &&
                    s.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return s.Value;
            foreach (IHardware h in hw.SubHardware)
            {
                float? f = FindTempNamed(h, name);
                if (f != null) return f;
            }
            return null;
        }

        /* ------------------------------------------------------------ */
        /*  Summary  — CPU-Z-style device tabs, hardware-detected only    */
        /* ------------------------------------------------------------ */
        private void BuildSummary(Panel root)
        {
            // The width is fixed when the page is built and passed to RenderSummary through the
            // thread's closure.
            int w = root.ClientSize.Width - 36;
            int y = 0;
            SectionHeader(root, "System details", Skin.Head, ref y);

            // Inventory runs on a background thread so the UI stays responsive.
            Label loading = new Label();
            loading.Text = "Reading hardware inventory…";
            loading.Font = Skin.M(9f);
            loading.ForeColor = Skin.Sub;
            loading.AutoSize = true;
            loading.Location = new Point(2, y);
            root.Controls.Add(loading);
            // RigSpec.Gather runs off the UI thread; BeginInvoke moves the rendering back onto it.
            // The catch covers BeginInvoke throwing, for example when the form handle is gone.
            new System.Threading.Thread(delegate()
            {
                RigSpec spec = RigSpec.Gather(this);
                try
                {
                    BeginInvoke((MethodInvoker)delegate()
                    {
                        // The loading text is replaced by the rendered blocks once inventory is
                        // ready.
                        root.Controls.Remove(loading);
                        RenderSummary(root, spec, w);
                    });
                }
                catch { }
            })
            { IsBackground = true }.Start();
        }

        private void RenderSummary(Panel root, RigSpec spec, int w)
        {
            // Rendering starts at y 30, just below the section header, which occupies the first 26
            // pixels.
            int y = 30;
            AddSpecBlock(root, "PROCESSOR", Skin.Cpu, spec.Cpu, ref y, w);
            AddSpecBlock(root, "GRAPHICS", Skin.Gpu, spec.Gpu, ref y, w);
            AddSpecBlock(root, "MEMORY", Skin.Ram, spec.Ram, ref y, w);
            AddSpecBlock(root, "MAINBOARD", Skin.Head, spec.Board, ref y, w);
            AddSpecBlock(root, "STORAGE", Skin.Violet, spec.Disks, ref y, w);
            AddSpecBlock(root, "DISPLAYS", Skin.Temp, spec.Displays, ref y, w);
            AddSpecBlock(root, "OPERATING SYSTEM", Skin.Good, spec.Os, ref y, w);

            // Optional: gather a pre-filled report, SHOW it in full, and let the
            // user choose to save it locally and/or send it for support. Nothing
            // is ever transmitted without an explicit click on “Send”.
            Button rep = new Button();
            // The report button opens a window that builds and shows the full text first; saving
            // or sending is done from there.
            rep.Text = "Hardware report…";
            rep.Font = Skin.F(9f);
            rep.Size = new Size(160, 28);
            rep.Location = new Point(2, y);
            rep.FlatStyle = Skin.Native ? FlatStyle.System : FlatStyle.Flat;
            if (!Skin.Native) { rep.FlatAppearance.BorderColor = Skin.Line; rep.BackColor = Skin.Card; rep.ForeColor = Skin.Text; }
            rep.Click += delegate { ShowHardwareReport(); };
            root.Controls.Add(rep);
            Label remark = new Label();
            remark.Text = "Optional & private. You see the exact contents first, then YOU choose to save it, send it to help improve hardware support, or neither. Nothing is sent automatically.";
            remark.Font = Skin.F(7.5f);
            remark.ForeColor = Skin.Faint;
            remark.AutoSize = false;
            remark.Size = new Size(w - 175, 40);
            // The note sits beside the 160-pixel button, starting at x 170 and two pixels higher
            // so the two line up.
            remark.Location = new Point(170, y - 2);
            root.Controls.Add(remark);
            y += 44;
        }

        // Show the exact report text (nothing hidden), then let the user save it
        // or send it — Send only happens on an explicit click.
        private void ShowHardwareReport()
        {
            // The report is built synchronously under a wait cursor; on failure the cursor is
            // restored before the error box and the window is not shown.
            string body;
            Cursor old = Cursor;
            Cursor = Cursors.WaitCursor;
            try { body = HwDump.Build(); }
            catch (Exception ex)
            {
                Cursor = old;
                MessageBox.Show(this, "Could not build the report:\r\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Cursor = old;

            Form f = new Form();
            f.Text = "Hardware report — you decide what happens to it";
            f.StartPosition = FormStartPosition.CenterParent;
            f.Size = new Size(760, 620);
            f.MinimumSize = new Size(560, 420);
            f.BackColor = Skin.Bg;
            f.ForeColor = Skin.Text;
            try { f.Icon = this.Icon; } catch { }

            Panel head = new Panel();
            head.Dock = DockStyle.Top;
            head.Height = 96;
            head.BackColor = Skin.Card;
            Label l1 = new Label();
            l1.Text = "This is the ENTIRE report. Every byte that would be saved or sent is shown below — nothing else.";
            l1.Font = Skin.FB(9.5f);
            l1.ForeColor = Skin.Text;
            l1.AutoSize = false;
            l1.Dock = DockStyle.Top;
            l1.Height = 30;
            l1.Padding = new Padding(14, 8, 14, 0);
            Label l2 = new Label();
            l2.Text = "It describes only this PC's hardware (CPU, chipset, memory, GPU) — no documents, accounts or personal files. Nothing leaves your computer unless you press “Send” yourself. Saving and sending are both entirely optional.";
            l2.Font = Skin.F(8.25f);
            l2.ForeColor = Skin.Sub;
            l2.AutoSize = false;
            l2.Dock = DockStyle.Fill;
            l2.Padding = new Padding(14, 4, 14, 8);
            head.Controls.Add(l2);
            head.Controls.Add(l1);

            TextBox tb = new TextBox();
            tb.Multiline = true;
            tb.ReadOnly = true;
            tb.ScrollBars = ScrollBars.Both;
            tb.WordWrap = false;
            tb.Dock = DockStyle.Fill;
            tb.Font = Skin.M(8.25f);
            tb.BackColor = Skin.Card2;
            tb.ForeColor = Skin.Text;
            tb.BorderStyle = Skin.Native ? BorderStyle.Fixed3D : BorderStyle.None;
            // Same CRLF normalisation as the notices window, so LF-only text still breaks into
            // lines.
            tb.Text = body.Replace("\r\n", "\n").Replace("\n", "\r\n");
            tb.Select(0, 0);

            Panel bot = new Panel();
            bot.Dock = DockStyle.Bottom;
            bot.Height = 52;
            bot.Width = f.ClientSize.Width;
            bot.BackColor = Skin.Bg;
            // Green marks the send button; the two others use the card colour.
            Button send = MakeReportBtn("Send to reports.example", Skin.Good);
            Button save = MakeReportBtn("Save to file…", Skin.Card);
            Button close = MakeReportBtn("Close (do nothing)", Skin.Card);
            send.Location = new Point(14, 12);
            save.Location = new Point(send.Right + 10, 12);
            close.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            close.Location = new Point(f.ClientSize.Width - close.Width - 14, 12);
            // Both actions use the same body string shown in the text box, so what is saved or
            // sent is exactly the displayed text.
            send.Click += delegate { SendReport(f, body); };
            save.Click += delegate { SaveReportToFile(f, body); };
            close.Click += delegate { f.Close(); };
            bot.Controls.Add(send);
            bot.Controls.Add(save);
            bot.Controls.Add(close);

            // Windows Forms docks the last-added controls first, so head and bot claim the top and
            // bottom edges and the text box fills what is left.
            f.Controls.Add(tb);
            f.Controls.Add(bot);
            f.Controls.Add(head);
            // CancelButton lets Escape close the window through the same close button.
            f.CancelButton = close;
            try { try { f.ShowDialog(this); } catch { } } finally { f.Dispose(); }
        }

        /// <summary>
        /// The flat colours apply only outside the native skin; white text is chosen only on the
        /// Good-coloured background.
        /// </summary>
        private Button MakeReportBtn(string text, Color bg)
        {
            Button b = new Button();
            b.Text = text;
            b.AutoSize = false;
            b.Size = new Size(190, 28);
            b.FlatStyle = Skin.Native ? FlatStyle.System : FlatStyle.Flat;
            if (!Skin.Native) { b.BackColor = bg; b.FlatAppearance.BorderColor = Skin.Line;
                                b.ForeColor = (bg == Skin.Good) ? Color.White : Skin.Text; }
            b.Font = Skin.F(8.5f);
            return b;
        }

        private void SaveReportToFile(Form parent, string body)
        {
            try
            {
                using (SaveFileDialog sd = new SaveFileDialog())
                {
                    sd.Title = "Save hardware report";
                    sd.Filter = "Text file (*.txt)|*.txt";
                    // The suggested name carries the current time to the minute and the dialog
                    // opens on the desktop folder.
                    sd.FileName = "RetroKelvin-hwreport-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt";
                    sd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    // A cancelled dialog returns without writing or showing any message.
                    if (sd.ShowDialog(parent) != DialogResult.OK) return;
                    System.IO.File.WriteAllText(sd.FileName, body);
                    if (MessageBox.Show(parent, "Saved:\r\n" + sd.FileName + "\r\n\r\nOpen it now?",
                            "Report saved", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    { try { System.Diagnostics.Process.Start(sd.FileName); } catch { } }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(parent, "Could not save:\r\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A second confirmation defaults to No (Button2), so pressing Enter does not send.
        /// HwUpload.Send runs synchronously on the UI thread under a wait cursor, and its info text
        /// is shown whether it succeeds or fails.
        /// </summary>
        private void SendReport(Form parent, string body)
        {
            string ask =
                "Send this exact report to reports.example?\r\n\r\n" +
                "• It goes only to RetroKelvin's own server, to help add support for hardware like yours.\r\n" +
                "• It is exactly the text shown in this window — you can scroll up and read every line.\r\n" +
                "• No account, no name, no personal files are included or requested.\r\n" +
                "• This is your choice; you never have to send anything to use RetroKelvin.\r\n\r\n" +
                "Send it now?";
            if (MessageBox.Show(parent, ask, "Confirm sending — your choice",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes) return;

            Cursor old = parent.Cursor;
            parent.Cursor = Cursors.WaitCursor;
            string info;
            bool ok = HwUpload.Send(body, out info);
            parent.Cursor = old;

            if (ok)
                MessageBox.Show(parent, "Thank you — your report was sent.\r\n\r\n" + info +
                    "\r\n\r\nNothing else was transmitted.", "Sent",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show(parent, "The report was NOT sent.\r\n\r\nReason: " + info +
                    "\r\n\r\n(This can happen on Windows XP, whose old security protocols the " +
                    "server may refuse. You can still use “Save to file…” and send it manually — " +
                    "nothing was transmitted.)", "Not sent",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // one device: a colour-edged card with a list of key/value rows
        private void AddSpecBlock(Panel root, string title, Color accent,
            List<string[]> rows, ref int y, int w)
        {
            // An empty or null list becomes a single "not detected" row, so every block shows at
            // least one line.
            if (rows == null || rows.Count == 0)
                rows = new List<string[]> { new string[] { "", "not detected" } };
            int rowH = 22;
            // Height is a 34-pixel title area, 22 pixels per row and 8 at the bottom: three rows
            // give 34 + 66 + 8 = 108.
            int cardH = 34 + rows.Count * rowH + 8;
            Panel card = Card(root, title, accent, ref y, w, cardH);
            card.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            int ry = 36;
            foreach (string[] kv in rows)
            {
                Label lk = new Label();
                lk.Text = kv[0];
                lk.Font = Skin.M(8.5f);
                lk.ForeColor = Skin.Sub;
                lk.AutoSize = false;
                lk.Size = new Size(150, rowH);
                lk.Location = new Point(18, ry);
                card.Controls.Add(lk);
                Label lv = new Label();
                // A row with only a key gets an empty value instead of an index error.
                lv.Text = kv.Length > 1 ? kv[1] : "";
                lv.Font = Skin.M(8.5f);
                lv.ForeColor = Skin.Text;
                lv.AutoSize = false;
                lv.Size = new Size(w - 190, rowH);
                lv.Location = new Point(172, ry);
                card.Controls.Add(lv);
                ry += rowH;
            }
        }

        private void BuildSensors(Panel root)
        {
            int y = 0;
            SectionHeader(root, "All sensors", Skin.Temp, ref y);
            Panel host = new Panel();
            host.Location = new Point(0, y);
            // The host fills the page below the header, minus 36 pixels of padding across and 20
            // at the bottom, and is anchored on all sides so it resizes with the window.
            host.Size = new Size(root.ClientSize.Width - 36, root.ClientSize.Height - y - 20);
            host.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            host.BackColor = Skin.Card;
            host.AutoScroll = true;
            host.Padding = new Padding(12, 10, 12, 10);
            root.Controls.Add(host);
            _sensorsLabel = new Label();
            _sensorsLabel.AutoSize = true;
            _sensorsLabel.Font = Skin.M(9f);
            _sensorsLabel.ForeColor = Skin.Text;
            _sensorsLabel.Location = new Point(0, 0);
            host.Controls.Add(_sensorsLabel);
            UpdateSensors();
        }

        /// <summary>
        /// The whole text is rebuilt from scratch on every Tick while the page is active.
        /// </summary>
        private void UpdateSensors()
        {
            if (_sensorsLabel == null) return;
            StringBuilder sb = new StringBuilder();
            foreach (IHardware hw in AllHardware()) AppendSensors(hw, sb, 0);
            // The advice text shows only when no hardware node produced any output.
            if (sb.Length == 0) sb.Append("No sensors reported.\r\n\r\nRun as Administrator, or this chip may not\r\nbe in Open Hardware Monitor's database.");
            _sensorsLabel.Text = sb.ToString();
        }

        private void AppendSensors(IHardware hw, StringBuilder sb, int depth)
        {
            // The sensors are copied into a list so sorting does not reorder the hardware's own
            // collection.
            List<ISensor> list = new List<ISensor>(hw.Sensors);
            // A node prints its name only when it has sensors or child nodes, preceded by a blank
            // line.
            if (list.Count > 0 || hw.SubHardware.Length > 0)
            {
                sb.AppendLine(); sb.AppendLine(hw.Name);
            }
            // Sensors are ordered by SensorType enum value, then by name ignoring case.
            list.Sort(delegate(ISensor a, ISensor b)
            {
                int c = a.SensorType.CompareTo(b.SensorType);
                return c == 0 ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase) : c;
            });
            // Winbond W83627HF: show the CPU core voltage from SuperIO.CpuVCore
            // instead of OHM's VCore reading.
            bool isWinbond = hw.Name.IndexOf("W83627HF", StringComparison.OrdinalIgnoreCase) >= 0;
            // Columns are 3 spaces, a 12-wide type, a 27-wide name and an 11-wide value
            // right-aligned; names are cut to 26 characters so at least one space always separates
            // name and value.
            foreach (ISensor s in list)
            {
                string name = s.Name; if (name.Length > 26) name = name.Substring(0, 26);
                string val = FormatSensor(s);
                // The override applies only to voltage sensors whose name contains "VCore" on that
                // chip; when SuperIO.CpuVCore returns null the normally formatted value stays.
                if (isWinbond && s.SensorType == SensorType.Voltage &&
                    s.Name.IndexOf("VCore", StringComparison.OrdinalIgnoreCase) >= 0)
                { double? v = SuperIO.CpuVCore(); if (v != null) val = v.Value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " V"; }
                sb.AppendLine("   " + s.SensorType.ToString().PadRight(12)
                    + name.PadRight(27) + val.PadLeft(11));
            }
            foreach (IHardware sub in hw.SubHardware) AppendSensors(sub, sb, depth + 1);
        }

        // human-readable, per-unit sensor value (generic — no product names)
        private static string FormatSensor(ISensor s)
        {
            // Each sensor type gets its own precision and unit; unknown types print one decimal
            // with no unit, and a missing value prints a dash.
            if (s.Value == null) return "—";
            float val = s.Value.Value;
            switch (s.SensorType)
            {
                case SensorType.Temperature: return val.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " °C";
                case SensorType.Load:        return val.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " %";
                case SensorType.Clock:       return val.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " MHz";
                case SensorType.Fan:         return val.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " RPM";
                case SensorType.Voltage:     return val.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " V";
                case SensorType.Power:       return val.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " W";
                case SensorType.Data:        return val.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB";
                case SensorType.Control:     return val.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " %";
                case SensorType.Flow:        return val.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " L/h";
                default:                     return val.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /* ------------------------------------------------------------ */
        /*  Fans                                                        */
        /* ------------------------------------------------------------ */
        private void BuildFans(Panel root)
        {
            int y = 0;
            SectionHeader(root, "Fans", Skin.Gpu, ref y);
            Panel host = new Panel();
            host.Location = new Point(0, y);
            host.Size = new Size(root.ClientSize.Width - 36, root.ClientSize.Height - y - 20);
            host.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            host.BackColor = Skin.Card;
            host.AutoScroll = true;
            host.Padding = new Padding(12, 10, 12, 10);
            root.Controls.Add(host);
            _fansLabel = new Label();
            _fansLabel.AutoSize = true;
            _fansLabel.Font = Skin.M(10f);
            _fansLabel.ForeColor = Skin.Text;
            _fansLabel.Location = new Point(0, 0);
            host.Controls.Add(_fansLabel);
            UpdateFans();
        }

        /// <summary>
        /// Rebuilt every Tick; n counts fan sensors only, so a tree with control outputs but no
        /// fans still leads to the advice text.
        /// </summary>
        private void UpdateFans()
        {
            if (_fansLabel == null) return;
            StringBuilder sb = new StringBuilder();
            int n = 0;
            foreach (IHardware hw in AllHardware()) n += AppendFans(hw, sb);
            if (n == 0) sb.Append("No fan sensors reported.\r\n\r\nMany retro boards expose fans only through a\r\nSuper-I/O chip that Open Hardware Monitor must\r\nrecognise. Running as Administrator can help.");
            _fansLabel.Text = sb.ToString();
        }

        // returns how many fans were added
        private int AppendFans(IHardware hw, StringBuilder sb)
        {
            // Control sensors are printed only under a node that has at least one fan and do not
            // add to the count; nodes without fans print nothing of their own but are still
            // searched below.
            int n = 0;
            // collect fan/control sensors first so empty trees stay quiet
            List<ISensor> fans = new List<ISensor>();
            List<ISensor> ctrls = new List<ISensor>();
            foreach (ISensor s in hw.Sensors)
            {
                if (s.SensorType == SensorType.Fan) fans.Add(s);
                else if (s.SensorType == SensorType.Control) ctrls.Add(s);
            }
            if (fans.Count > 0)
            {
                sb.AppendLine(hw.Name);
                foreach (ISensor s in fans)
                {
                    string v = s.Value == null ? "—" : Math.Round(s.Value.Value).ToString(System.Globalization.CultureInfo.InvariantCulture) + " RPM";
                    sb.AppendLine("   " + s.Name.PadRight(24) + v.PadLeft(10));
                    n++;
                }
                foreach (ISensor s in ctrls)
                {
                    string v = s.Value == null ? "—" : Math.Round(s.Value.Value).ToString(System.Globalization.CultureInfo.InvariantCulture) + " %";
                    sb.AppendLine("   " + ("(control) " + s.Name).PadRight(24) + v.PadLeft(10));
                }
                sb.AppendLine();
            }
            // Child nodes add their own fan counts, so the return value is the total for the whole
            // subtree.
            foreach (IHardware sub in hw.SubHardware) n += AppendFans(sub, sb);
            return n;
        }

        /* ------------------------------------------------------------ */
        /*  Bottleneck                                                  */
        /* ------------------------------------------------------------ */
        private void BuildBottleneck(Panel root)
        {
            int y = 0;
            SectionHeader(root, "Bottleneck detector", Skin.Violet, ref y);

            Label desc = new Label();
            desc.AutoSize = true;
            desc.MaximumSize = new Size(root.ClientSize.Width - 60, 0);
            desc.Font = Skin.F(9f);
            desc.ForeColor = Skin.Sub;
            desc.Text = "Start a capture, then run your game or workload. RetroKelvin PRO watches every\r\nCPU core individually plus the GPU, and tells you which part was holding you back.";
            desc.Location = new Point(2, y);
            root.Controls.Add(desc);
            y += 52;

            Label lbl = new Label();
            lbl.Text = "Capture for";
            lbl.Font = Skin.F(9f);
            lbl.ForeColor = Skin.Text;
            lbl.AutoSize = true;
            lbl.Location = new Point(2, y + 4);
            root.Controls.Add(lbl);

            _bnDur = new ComboBox();
            _bnDur.DropDownStyle = ComboBoxStyle.DropDownList;
            _bnDur.Items.AddRange(new object[] { "30 seconds", "1 minute", "3 minutes", "5 minutes" });
            // Index 1 is "1 minute", the same default BnToggle falls back to.
            _bnDur.SelectedIndex = 1;
            _bnDur.Location = new Point(90, y);
            _bnDur.Width = 120;
            _bnDur.BackColor = Skin.Card;
            _bnDur.ForeColor = Skin.Text;
            _bnDur.FlatStyle = FlatStyle.Flat;
            root.Controls.Add(_bnDur);

            _bnStart = new Button();
            _bnStart.Text = "Start capture";
            _bnStart.FlatStyle = FlatStyle.Flat;
            _bnStart.FlatAppearance.BorderColor = Skin.Violet;
            _bnStart.ForeColor = Skin.Text;
            _bnStart.BackColor = Skin.Card;
            _bnStart.Location = new Point(224, y);
            _bnStart.Size = new Size(130, 26);
            _bnStart.Cursor = Cursors.Hand;
            _bnStart.Click += BnToggle;
            root.Controls.Add(_bnStart);

            y += 40;
            _bnStatus = new Label();
            _bnStatus.AutoSize = true;
            _bnStatus.Font = Skin.F(9f);
            _bnStatus.ForeColor = Skin.Sub;
            _bnStatus.Text = "Idle.";
            _bnStatus.Location = new Point(2, y);
            root.Controls.Add(_bnStatus);

            y += 28;
            Panel host = new Panel();
            host.Location = new Point(0, y);
            host.Size = new Size(root.ClientSize.Width - 36, root.ClientSize.Height - y - 20);
            host.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            host.BackColor = Skin.Card;
            host.AutoScroll = true;
            host.Padding = new Padding(14, 12, 14, 12);
            root.Controls.Add(host);
            _bnVerdict = new Label();
            _bnVerdict.AutoSize = true;
            _bnVerdict.Font = Skin.M(9.5f);
            _bnVerdict.ForeColor = Skin.Text;
            _bnVerdict.Location = new Point(0, 0);
            _bnVerdict.Text = "No capture yet.";
            host.Controls.Add(_bnVerdict);
        }

        /// <summary>
        /// A click while running stops early and analyses what was captured. Otherwise the selected
        /// index picks seconds from a table in the same order as the combo items, the sample lists
        /// are cleared, and sampling starts on the next Tick.
        /// </summary>
        private void BnToggle(object sender, EventArgs e)
        {
            if (_bnRunning)
            {
                _bnRunning = false;
                FinishBottleneck(true);
                return;
            }
            int[] secs = { 30, 60, 180, 300 };
            // No selection (-1) falls back to index 1, which is 60 seconds.
            _bnTotal = secs[_bnDur.SelectedIndex < 0 ? 1 : _bnDur.SelectedIndex];
            _bnLeft = _bnTotal;
            _bnCpu.Clear();
            _bnGpu.Clear();
            _bnBusiestCore.Clear();
            _bnRunning = true;
            _bnStart.Text = "Stop";
            _bnVerdict.Text = "Capturing… run your game now.";
            _bnStatus.Text = "Recording, " + _bnLeft + " s left";
        }

        /// <summary>
        /// Runs only when this page is active, because Tick calls only the active page's Update, so
        /// leaving the page pauses both sampling and the countdown.
        /// </summary>
        private void UpdateBottleneck()
        {
            if (!_bnRunning) return;
            IHardware cpu = FindHardware(HardwareType.CPU);
            IHardware gpu = FindGpu();

            float? cpuTotal = Named(cpu, SensorType.Load, "CPU Total");
            if (cpuTotal == null) cpuTotal = MaxOf(cpu, SensorType.Load);
            // busiest single core (per-core load sensors are named "CPU Core #n")
            float busiest = 0f;
            // The busiest core is the highest load whose name contains "Core" but not "Total";
            // with no such sensor it stays 0.
            if (cpu != null)
                foreach (ISensor s in cpu.Sensors)
                    if (s.SensorType == SensorType.Load && s.Value != null &&
                        s.Name.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        s.Name.IndexOf("Total", StringComparison.OrdinalIgnoreCase) < 0)
                        if (s.Value.Value > busiest) busiest = s.Value.Value;

            float? gpuLoad = Named(gpu, SensorType.Load, "GPU Core");
            if (gpuLoad == null) gpuLoad = MaxOf(gpu, SensorType.Load);

            // A missing reading is stored as 0, so it counts toward "not limited" and pulls the
            // averages down.
            _bnCpu.Add(cpuTotal == null ? 0f : cpuTotal.Value);
            _bnGpu.Add(gpuLoad == null ? 0f : gpuLoad.Value);
            _bnBusiestCore.Add(busiest);

            // One second comes off per sampled tick; at zero the capture ends and is analysed as a
            // full run.
            _bnLeft--;
            _bnStatus.Text = "Recording, " + _bnLeft + " s left   (" + _bnCpu.Count + " samples)";
            if (_bnLeft <= 0) { _bnRunning = false; FinishBottleneck(false); }
        }

        private void FinishBottleneck(bool early)
        {
            _bnStart.Text = "Start capture";
            int n = _bnCpu.Count;
            // Stopping before the first sample leaves no analysis and resets the verdict text.
            if (n == 0) { _bnStatus.Text = "Stopped — no samples."; _bnVerdict.Text = "No capture yet."; return; }
            float cpuAvg = Avg(_bnCpu), gpuAvg = Avg(_bnGpu), coreAvg = Avg(_bnBusiestCore);

            // classify each sample: GPU-bound, CPU-bound, both, or neither
            int gpuBound = 0, cpuBound = 0, both = 0, none = 0;
            for (int i = 0; i < n; i++)
            {
                // A sample counts as GPU-maxed at 92 % load or more and as CPU-maxed when the
                // busiest single core reaches 90 %; the CPU total is not used to classify.
                bool gMax = _bnGpu[i] >= 92f;
                bool cMax = _bnBusiestCore[i] >= 90f;
                if (gMax && cMax) both++;
                else if (gMax) gpuBound++;
                else if (cMax) cpuBound++;
                else none++;
            }

            string verdict;
            // GPU wins ties with CPU-bound and both-maxed. CPU needs to strictly beat GPU;
            // both-maxed must beat GPU and CPU. Each must beat "none" outright. For 60 samples
            // split 30 GPU, 10 CPU, 0 both, 20 none, the result is GPU.
            if (gpuBound >= cpuBound && gpuBound >= both && gpuBound > none)
                verdict = ">>  GPU IS THE BOTTLENECK";
            else if (cpuBound > gpuBound && cpuBound >= both && cpuBound > none)
                verdict = ">>  CPU IS THE BOTTLENECK  (a single core is maxed)";
            else if (both > gpuBound && both > cpuBound && both > none)
                verdict = ">>  CPU AND GPU BOTH MAXED";
            else
                verdict = ">>  NOT LIMITED  (menus, frame cap, or light load)";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("RESULT");
            sb.AppendLine();
            sb.AppendLine("   " + verdict);
            sb.AppendLine();
            sb.AppendLine("AVERAGES");
            // An early stop reports the elapsed seconds: a 60-second capture stopped with 45 left
            // shows 15 s.
            KV(sb, "Duration", (early ? (_bnTotal - _bnLeft) : _bnTotal) + " s  (" + n + " samples)");
            KV(sb, "GPU load", gpuAvg.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " %");
            KV(sb, "CPU total", cpuAvg.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " %  (misleading — averages all cores)");
            KV(sb, "Busiest core", coreAvg.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " %");
            sb.AppendLine();
            sb.AppendLine("TIME BREAKDOWN");
            KV(sb, "GPU-bound", Pctf(gpuBound, n));
            KV(sb, "CPU-bound", Pctf(cpuBound, n));
            KV(sb, "Both maxed", Pctf(both, n));
            KV(sb, "Not limited", Pctf(none, n));
            sb.AppendLine();
            sb.AppendLine("WHAT IT MEANS");
            // The explanation is picked by searching the verdict text, so it depends on the
            // wording above: only the GPU and CPU verdicts lack "BOTH", and the not-limited
            // verdict contains neither CPU nor GPU.
            if (verdict.IndexOf("GPU") >= 0 && verdict.IndexOf("BOTH") < 0)
                sb.AppendLine("   Your GPU was working hardest while a CPU core still had\r\n   headroom. To gain frames: lower resolution or graphics\r\n   settings, or fit a stronger graphics card.");
            else if (verdict.IndexOf("CPU") >= 0 && verdict.IndexOf("BOTH") < 0)
                sb.AppendLine("   One CPU core was pinned while the GPU had headroom — a\r\n   classic retro limit. A faster CPU, or lighter CPU settings\r\n   (draw distance, physics, AI counts), will help most.");
            else if (verdict.IndexOf("BOTH") >= 0)
                sb.AppendLine("   Both parts were maxed — the system is well balanced for\r\n   this workload; any upgrade helps a little.");
            else
                sb.AppendLine("   Neither part was maxed for long. You were likely in menus,\r\n   hitting a frame-rate cap, or running a light scene.");

            _bnVerdict.Text = sb.ToString();
            _bnStatus.Text = (early ? "Stopped early." : "Done.") + "  " + n + " samples analysed.";
        }

        /// <summary>
        /// Keys are padded to 16 characters after a 3-space indent so the values line up in the
        /// monospaced label.
        /// </summary>
        private static void KV(StringBuilder sb, string k, string v)
        {
            sb.AppendLine("   " + k.PadRight(16) + v);
        }

        /// <summary>
        /// 30 of 60 gives "50%"; Math.Round on a double rounds halves to even, so 12.5 shows "12%".
        /// A zero total shows "0%".
        /// </summary>
        private static string Pctf(int part, int total)
        {
            return total == 0 ? "0%" : (Math.Round(100.0 * part / total)) + "%";
        }

        /// <summary>
        /// An empty list averages to 0 instead of dividing by zero.
        /// </summary>
        private static float Avg(List<float> l)
        {
            if (l.Count == 0) return 0f;
            float s = 0; foreach (float v in l) s += v; return s / l.Count;
        }

        /* ------------------------------------------------------------ */
        /*  Long-time logging                                           */
        /* ------------------------------------------------------------ */
        private const int LogIntervalSec = 60;

        private void BuildLogging(Panel root)
        {
            int y = 0;
            SectionHeader(root, "Long-time logging", Skin.Warn, ref y);

            // ALPHA warning banner
            Label warn = new Label();
            warn.AutoSize = false;
            warn.Size = new Size(root.ClientSize.Width - 36, 26);
            warn.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            warn.BackColor = Color.FromArgb(46, 40, 28);
            warn.ForeColor = Skin.Warn;
            warn.Font = Skin.FB(8.5f);
            warn.TextAlign = ContentAlignment.MiddleLeft;
            warn.Padding = new Padding(10, 0, 0, 0);
            warn.Text = "EARLY ALPHA — a background flight-recorder. Logs to a folder you choose.";
            warn.Location = new Point(0, y);
            root.Controls.Add(warn);
            y += 36;

            Label desc = new Label();
            desc.AutoSize = true;
            desc.MaximumSize = new Size(root.ClientSize.Width - 60, 0);
            desc.Font = Skin.F(9f);
            desc.ForeColor = Skin.Sub;
            desc.Text = "Every " + LogIntervalSec + " seconds RetroKelvin PRO appends temperatures, clocks, fan\r\nspeeds and loads to a daily CSV. Point it at a network share or a removable\r\ndrive so the history survives even if this machine's disk fails.";
            desc.Location = new Point(2, y);
            root.Controls.Add(desc);
            y += 62;

            Label fl = new Label();
            fl.Text = "Log folder";
            fl.Font = Skin.F(9f);
            fl.ForeColor = Skin.Text;
            fl.AutoSize = true;
            fl.Location = new Point(2, y + 4);
            root.Controls.Add(fl);

            // The TextBox is created only once and reused after a skin rebuild, so the chosen
            // folder and the path used by WriteLogRow survive.
            if (_logFolder == null) _logFolder = new TextBox();
            _logFolder.Location = new Point(80, y);
            _logFolder.Width = root.ClientSize.Width - 230;
            _logFolder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _logFolder.BackColor = Skin.Card;
            _logFolder.ForeColor = Skin.Text;
            _logFolder.BorderStyle = BorderStyle.FixedSingle;
            root.Controls.Add(_logFolder);

            _logBrowse = new Button();
            _logBrowse.Text = "Browse…";
            _logBrowse.FlatStyle = FlatStyle.Flat;
            _logBrowse.ForeColor = Skin.Text;
            _logBrowse.BackColor = Skin.Card;
            _logBrowse.FlatAppearance.BorderColor = Skin.Line;
            _logBrowse.Size = new Size(80, 24);
            _logBrowse.Cursor = Cursors.Hand;
            _logBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _logBrowse.Location = new Point(root.ClientSize.Width - 138, y - 1);
            _logBrowse.Click += LogBrowse;
            root.Controls.Add(_logBrowse);

            _logToggle = new Button();
            // Button and status text come from _logging so a rebuilt page shows logging as still
            // running.
            _logToggle.Text = _logging ? "Stop logging" : "Start logging";
            _logToggle.FlatStyle = FlatStyle.Flat;
            _logToggle.ForeColor = Skin.Text;
            _logToggle.BackColor = Skin.Card;
            _logToggle.FlatAppearance.BorderColor = Skin.Warn;
            _logToggle.Cursor = Cursors.Hand;
            y += 34;
            _logToggle.Size = new Size(150, 26);
            _logToggle.Location = new Point(2, y);
            _logToggle.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            root.Controls.Add(_logToggle);
            _logToggle.Click += LogToggle;
            y += 38;

            _logStatus = new Label();
            _logStatus.AutoSize = true;
            _logStatus.Font = Skin.F(9f);
            _logStatus.ForeColor = Skin.Sub;
            _logStatus.Text = _logging ? "Logging to " + _logFolder.Text.Trim() : "Not logging.";
            _logStatus.Location = new Point(2, y);
            root.Controls.Add(_logStatus);

            y += 28;
            Panel host = new Panel();
            host.Location = new Point(0, y);
            host.Size = new Size(root.ClientSize.Width - 36, root.ClientSize.Height - y - 20);
            host.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            host.BackColor = Skin.Card;
            host.AutoScroll = true;
            host.Padding = new Padding(12, 10, 12, 10);
            root.Controls.Add(host);
            _logPreview = new Label();
            _logPreview.AutoSize = true;
            _logPreview.Font = Skin.M(8.5f);
            _logPreview.ForeColor = Skin.Text;
            _logPreview.Location = new Point(0, 0);
            _logPreview.Text = "The most recent logged row will appear here.";
            host.Controls.Add(_logPreview);
        }

        private void LogBrowse(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Choose where to store the telemetry log (a network share or removable drive is safest).";
                // A cancelled dialog leaves the current folder text unchanged.
                if (dlg.ShowDialog(this) == DialogResult.OK) _logFolder.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// Stopping only clears the flag and reports the row count. Starting needs a non-empty
        /// folder, creates it if missing and writes and deletes a probe file, so a folder that
        /// cannot be written is rejected before logging begins.
        /// </summary>
        private void LogToggle(object sender, EventArgs e)
        {
            if (_logging) { StopLogging(); _logStatus.Text = "Stopped. " + _logRows + " rows written."; _logToggle.Text = "Start logging"; return; }
            string folder = _logFolder.Text.Trim();
            if (folder == "") { MessageBox.Show(this, "Choose a log folder first.", "RetroKelvin PRO"); return; }
            try
            {
                if (!System.IO.Directory.Exists(folder)) System.IO.Directory.CreateDirectory(folder);
                string probe = System.IO.Path.Combine(folder, "._rkpro_write_test");
                System.IO.File.WriteAllText(probe, "ok");
                System.IO.File.Delete(probe);
            }
            catch (Exception ex) { MessageBox.Show(this, "That folder can't be written to:\r\n\r\n" + ex.Message, "RetroKelvin PRO"); return; }
            // The local-disk warning is only informational; logging starts whatever the answer.
            WarnIfLocal(folder);
            // Setting _logNext to now makes the next Tick write the first row.
            _logging = true; _logRows = 0; _logNext = DateTime.Now;
            _logToggle.Text = "Stop logging";
            _logStatus.Text = "Logging to " + folder;
        }

        /// <summary>
        /// Only roots with a drive letter are checked; a UNC root starting with two backslashes has
        /// no colon at index 1 and gets no warning. Any error while checking the drive is ignored.
        /// </summary>
        private void WarnIfLocal(string folder)
        {
            try
            {
                string root = System.IO.Path.GetPathRoot(folder);
                if (root != null && root.Length >= 2 && root[1] == ':')
                {
                    System.IO.DriveInfo di = new System.IO.DriveInfo(root);
                    if (di.DriveType == System.IO.DriveType.Fixed)
                        MessageBox.Show(this,
                            "This folder is on a local fixed disk. If this machine's disk fails,\r\n" +
                            "the log goes with it. A network share or removable drive is safer\r\n" +
                            "for long-term history — but logging will still work here.",
                            "RetroKelvin PRO", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch { }
        }

        /// <summary>
        /// Only the flag is cleared; no file stays open between rows because each write opens,
        /// appends and closes the file.
        /// </summary>
        private void StopLogging()
        {
            _logging = false;
        }

        /// <summary>
        /// Called every Tick, but writes only when the due time has passed, so rows come about one
        /// interval apart; delayed or paused ticks push later rows back.
        /// </summary>
        private void LoggingHeartbeat()
        {
            if (!_logging) return;
            if (DateTime.Now < _logNext) return;
            _logNext = DateTime.Now.AddSeconds(LogIntervalSec);
            WriteLogRow();
        }

        /// <summary>
        /// The file name is recomputed for every row, so the first row after midnight goes to a new
        /// daily file, which then gets its own header.
        /// </summary>
        private void WriteLogRow()
        {
            string folder = _logFolder.Text.Trim();
            if (folder == "") return;
            _logPath = System.IO.Path.Combine(folder, "retrokelvin-" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv");

            IHardware cpu = FindHardware(HardwareType.CPU);
            IHardware gpu = FindGpu();
            IHardware ram = FindHardware(HardwareType.RAM);

            float? cpuTemp = CpuTemp(cpu);
            float? cpuLoad = Named(cpu, SensorType.Load, "CPU Total");
            if (cpuLoad == null) cpuLoad = MaxOf(cpu, SensorType.Load);
            float? cpuClk = MaxClock(cpu);
            float? gpuTemp = MaxOf(gpu, SensorType.Temperature);
            float? gpuLoad = Named(gpu, SensorType.Load, "GPU Core");
            if (gpuLoad == null) gpuLoad = MaxOf(gpu, SensorType.Load);
            float? gpuClk = MaxClock(gpu);
            float? topFan = TopFan();
            float? ramUse = Named(ram, SensorType.Load, "Memory");

            // The header is written only when the file does not yet exist, in the same append as
            // the first row.
            bool isNew = !System.IO.File.Exists(_logPath);
            StringBuilder sb = new StringBuilder();
            if (isNew) sb.AppendLine("time,cpu_temp_c,cpu_load_pct,cpu_clock_mhz,gpu_temp_c,gpu_load_pct,gpu_clock_mhz,top_fan_rpm,ram_load_pct");
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            AppendCsv(sb, cpuTemp); AppendCsv(sb, cpuLoad); AppendCsv(sb, cpuClk);
            AppendCsv(sb, gpuTemp); AppendCsv(sb, gpuLoad); AppendCsv(sb, gpuClk);
            AppendCsv(sb, topFan); AppendCsv(sb, ramUse);
            sb.AppendLine();

            // Any write failure shows the message and turns logging off instead of retrying every
            // minute.
            try
            {
                System.IO.File.AppendAllText(_logPath, sb.ToString());
                _logRows++;
                if (_logStatus != null) _logStatus.Text = "Logging → " + System.IO.Path.GetFileName(_logPath) + "   (" + _logRows + " rows)";
                if (_logPreview != null)
                    _logPreview.Text = "Last row @ " + DateTime.Now.ToString("HH:mm:ss") +
                        "\r\n  CPU " + Deg(cpuTemp) + " / " + Pct(cpuLoad) + " / " + Mhz(cpuClk) +
                        "\r\n  GPU " + Deg(gpuTemp) + " / " + Pct(gpuLoad) + " / " + Mhz(gpuClk) +
                        "\r\n  Fan " + (topFan == null ? "—" : Math.Round(topFan.Value) + " RPM");
            }
            catch (Exception ex)
            {
                if (_logStatus != null) _logStatus.Text = "Write failed: " + ex.Message;
                _logging = false;
                if (_logToggle != null) _logToggle.Text = "Start logging";
            }
        }

        /// <summary>
        /// The highest fan reading across every hardware tree, including child nodes, or null when
        /// no fan reports a value.
        /// </summary>
        private float? TopFan()
        {
            float? best = null;
            foreach (IHardware hw in AllHardware()) best = TopFanRec(hw, best);
            return best;
        }
        private float? TopFanRec(IHardware hw, float? best)
        {
            foreach (ISensor s in hw.Sensors)
                if (s.SensorType == SensorType.Fan && s.Value != null)
                    if (best == null || s.Value.Value > best.Value) best = s.Value;
            foreach (IHardware sub in hw.SubHardware) best = TopFanRec(sub, best);
            return best;
        }

        /// <summary>
        /// Every value adds a comma so the columns stay aligned with the header; null, zero or
        /// negative values leave the field empty, and "0.#" writes 45.0 as "45" and 45.4 as "45.4".
        /// </summary>
        private static void AppendCsv(StringBuilder sb, float? v)
        {
            sb.Append(',');
            if (v != null && v.Value > 0) sb.Append(v.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The delegate is non-null but empty; rows are written from Tick through LoggingHeartbeat
        /// whichever page is shown.
        /// </summary>
        private void UpdateLogging() { /* writes happen in LoggingHeartbeat */ }


        /* ------------------------------------------------------------ */
        /*  Memory bench page                                            */
        /* ------------------------------------------------------------ */
        private void BuildMemBench(Panel root)
        {
            int y = 0;
            SectionHeader(root, "Memory benchmark", Skin.Ram, ref y);
            Label desc = new Label();
            desc.AutoSize = true;
            desc.MaximumSize = new Size(root.ClientSize.Width - 60, 0);
            desc.Font = Skin.F(9f);
            desc.ForeColor = Skin.Sub;
            desc.Text = "Measures real read / write bandwidth and random-access latency of your RAM.\r\nPure math — no special hardware access — so it works on any Windows.";
            desc.Location = new Point(2, y);
            root.Controls.Add(desc);
            // The fixed 48-pixel step leaves room for the two-line description above the button.
            y += 48;
            _mbRun = new Button();
            _mbRun.Text = "Run memory benchmark";
            _mbRun.FlatStyle = FlatStyle.Flat;
            _mbRun.ForeColor = Skin.Text;
            _mbRun.BackColor = Skin.Card;
            _mbRun.FlatAppearance.BorderColor = Skin.Ram;
            _mbRun.Size = new Size(190, 28);
            _mbRun.Location = new Point(2, y);
            _mbRun.Cursor = Cursors.Hand;
            _mbRun.Click += MbRun;
            root.Controls.Add(_mbRun);
            y += 40;
            _mbStatus = new Label();
            _mbStatus.AutoSize = true;
            _mbStatus.Font = Skin.F(9f);
            _mbStatus.ForeColor = Skin.Sub;
            _mbStatus.Text = "Idle.";
            _mbStatus.Location = new Point(2, y);
            root.Controls.Add(_mbStatus);
            y += 30;
            Panel host = new Panel();
            host.Location = new Point(0, y);
            host.Size = new Size(root.ClientSize.Width - 36, 220);
            host.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            host.BackColor = Skin.Card;
            host.Padding = new Padding(16, 12, 12, 12);
            root.Controls.Add(host);
            _mbResult = new Label();
            _mbResult.AutoSize = true;
            _mbResult.Font = Skin.M(10f);
            _mbResult.ForeColor = Skin.Text;
            _mbResult.Location = new Point(0, 0);
            _mbResult.Text = "No result yet.";
            host.Controls.Add(_mbResult);
        }

        /// <summary>
        /// MemBench.Run runs on an above-normal-priority background thread; the result or error
        /// text is posted back through BeginInvoke, which also clears the busy flag and re-enables
        /// the button. On error the result box shows "Failed." and the status line carries the
        /// message.
        /// </summary>
        private void MbRun(object sender, EventArgs e)
        {
            if (_mbBusy) return;
            _mbBusy = true;
            _mbRun.Enabled = false;
            _mbStatus.Text = "Running… (a few seconds)";
            new System.Threading.Thread(delegate()
            {
                string res; string err = null;
                try { res = MemBench.Run(); }
                catch (Exception ex) { res = null; err = ex.Message; }
                try { BeginInvoke((MethodInvoker)delegate()
                {
                    _mbResult.Text = err != null ? "Failed." : res;
                    _mbStatus.Text = err != null ? ("Error: " + err) : "Done.";
                    _mbBusy = false; _mbRun.Enabled = true;
                }); } catch { }
            }) { IsBackground = true, Priority = System.Threading.ThreadPriority.AboveNormal }.Start();
        }

        private void BuildDiskBench(Panel root)
        {
            int y = 0;
            SectionHeader(root, "Disk benchmark", Skin.Ram, ref y);
            Label desc = new Label();
            desc.AutoSize = true;
            desc.MaximumSize = new Size(root.ClientSize.Width - 60, 0);
            desc.Font = Skin.F(9f);
            desc.ForeColor = Skin.Sub;
            desc.Text = "Sequential write and read speed using unbuffered I/O — the OS cache is bypassed,\r\nso these are the drive's true numbers. A 128 MB test file is written, then deleted.";
            desc.Location = new Point(2, y);
            root.Controls.Add(desc);
            y += 48;
            Label lbl = new Label();
            lbl.Text = "Drive";
            lbl.Font = Skin.F(9f);
            lbl.ForeColor = Skin.Text;
            lbl.AutoSize = true;
            lbl.Location = new Point(2, y + 4);
            root.Controls.Add(lbl);
            _dbDrive = new ComboBox();
            _dbDrive.DropDownStyle = ComboBoxStyle.DropDownList;
            _dbDrive.Location = new Point(52, y);
            _dbDrive.Width = 260;
            _dbDrive.BackColor = Skin.Card;
            _dbDrive.ForeColor = Skin.Text;
            _dbDrive.FlatStyle = FlatStyle.Flat;
            foreach (System.IO.DriveInfo d in System.IO.DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that are not ready and optical drives are skipped; each drive has its
                    // own catch so one failing drive does not stop the list.
                    if (d.IsReady && d.DriveType != System.IO.DriveType.CDRom)
                        _dbDrive.Items.Add(d.Name + "  (" + d.DriveFormat + ", " + Fmt(d.AvailableFreeSpace) + " free)");
                } catch {}
            }
            // With no usable drive the box stays empty and DbRun reports that nothing is
            // available.
            if (_dbDrive.Items.Count > 0) _dbDrive.SelectedIndex = 0;
            root.Controls.Add(_dbDrive);
            _dbRun = new Button();
            _dbRun.Text = "Run disk benchmark";
            _dbRun.FlatStyle = FlatStyle.Flat;
            _dbRun.ForeColor = Skin.Text;
            _dbRun.BackColor = Skin.Card;
            _dbRun.FlatAppearance.BorderColor = Skin.Ram;
            _dbRun.Size = new Size(170, 26);
            _dbRun.Location = new Point(324, y - 1);
            _dbRun.Cursor = Cursors.Hand;
            _dbRun.Click += DbRun;
            root.Controls.Add(_dbRun);
            y += 40;
            _dbStatus = new Label();
            _dbStatus.AutoSize = true;
            _dbStatus.Font = Skin.F(9f);
            _dbStatus.ForeColor = Skin.Sub;
            _dbStatus.Text = "Idle.";
            _dbStatus.Location = new Point(2, y);
            root.Controls.Add(_dbStatus);
            y += 30;
            Panel host = new Panel();
            host.Location = new Point(0, y);
            host.Size = new Size(root.ClientSize.Width - 36, 180);
            host.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            host.BackColor = Skin.Card;
            host.Padding = new Padding(16, 12, 12, 12);
            root.Controls.Add(host);
            _dbResult = new Label();
            _dbResult.AutoSize = true;
            _dbResult.Font = Skin.M(11f);
            _dbResult.ForeColor = Skin.Text;
            _dbResult.Location = new Point(0, 0);
            _dbResult.Text = "No result yet.";
            host.Controls.Add(_dbResult);
        }

        private void DbRun(object sender, EventArgs e)
        {
            if (_dbBusy) return;
            if (_dbDrive.SelectedItem == null) { _dbStatus.Text = "No drive available."; return; }
            string sel = _dbDrive.SelectedItem.ToString();
            // The root path is the text before the first double space: "C:\  (NTFS, 12.3 GB free)"
            // gives "C:\".
            int sp = sel.IndexOf("  "); string rootPath = sp > 0 ? sel.Substring(0, sp) : sel;
            _dbBusy = true;
            _dbRun.Enabled = false;
            _dbStatus.Text = "Testing " + rootPath + " …";
            new System.Threading.Thread(delegate()
            {
                string res; string err = null;
                // DiskBench.Run gets only the root path; any exception becomes the status text on
                // the UI thread.
                try { res = DiskBench.Run(rootPath); }
                catch (Exception ex) { res = null; err = ex.Message; }
                try { BeginInvoke((MethodInvoker)delegate()
                {
                    _dbResult.Text = err != null ? "Failed." : res;
                    _dbStatus.Text = err != null ? ("Error: " + err) : "Done.";
                    _dbBusy = false; _dbRun.Enabled = true;
                }); } catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sizes of 1 GB or more show one optional decimal in GB, as 1.5 GB; anything smaller shows
        /// whole MB, so 512 MB stays "512 MB".
        /// </summary>
        private static string Fmt(long bytes)
        {
            double gb = bytes / 1024.0 / 1024 / 1024;
            if (gb >= 1) return gb.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " GB";
            return (bytes / 1024.0 / 1024).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
        }

        /* ------------------------------------------------------------ */
        /*  S.M.A.R.T. drive health page                                 */
        /* ------------------------------------------------------------ */
        private void BuildSmart(Panel root)
        {
            int y = 0;
            SectionHeader(root, "Drive health (S.M.A.R.T.)", Skin.Good, ref y);
            Label desc = new Label();
            desc.AutoSize = true;
            desc.MaximumSize = new Size(root.ClientSize.Width - 60, 0);
            desc.Font = Skin.F(9f);
            desc.ForeColor = Skin.Sub;
            desc.Text = "Reads each drive's built-in S.M.A.R.T. self-diagnostics — the reallocated-sector,\r\npending-sector and temperature counters that warn of a failing disk. Needs admin.";
            desc.Location = new Point(2, y);
            root.Controls.Add(desc);
            y += 48;
            _smartRun = new Button();
            _smartRun.Text = "Scan drives";
            _smartRun.FlatStyle = FlatStyle.Flat;
            _smartRun.ForeColor = Skin.Text;
            _smartRun.BackColor = Skin.Card;
            _smartRun.FlatAppearance.BorderColor = Skin.Good;
            _smartRun.Size = new Size(140, 26);
            _smartRun.Location = new Point(2, y);
            _smartRun.Cursor = Cursors.Hand;
            _smartRun.Click += SmartRun;
            root.Controls.Add(_smartRun);
            y += 38;
            Panel host = new Panel();
            host.Location = new Point(0, y);
            host.Size = new Size(root.ClientSize.Width - 36, root.ClientSize.Height - y - 20);
            host.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            host.BackColor = Skin.Card;
            host.AutoScroll = true;
            host.Padding = new Padding(14, 12, 14, 12);
            root.Controls.Add(host);
            _smartLabel = new Label();
            _smartLabel.AutoSize = true;
            _smartLabel.Font = Skin.M(9f);
            _smartLabel.ForeColor = Skin.Text;
            _smartLabel.Location = new Point(0, 0);
            _smartLabel.Text = "Press Scan drives to read S.M.A.R.T. data.";
            host.Controls.Add(_smartLabel);
        }

        /// <summary>
        /// An exception from Smart.ScanAll becomes the displayed text instead of a separate error
        /// state, and the button is re-enabled from the BeginInvoke callback either way.
        /// </summary>
        private void SmartRun(object sender, EventArgs e)
        {
            if (_smartBusy) return;
            _smartBusy = true;
            _smartRun.Enabled = false;
            _smartLabel.Text = "Scanning…";
            new System.Threading.Thread(delegate()
            {
                string res;
                try { res = Smart.ScanAll(); }
                catch (Exception ex) { res = "S.M.A.R.T. scan failed:\r\n" + ex.Message; }
                try { BeginInvoke((MethodInvoker)delegate()
                {
                    _smartLabel.Text = res;
                    _smartBusy = false; _smartRun.Enabled = true;
                }); } catch { }
            }) { IsBackground = true }.Start();
        }
    }
}
