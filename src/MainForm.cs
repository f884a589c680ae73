/*
 * Builds the launcher window: a sidebar whose four navigation buttons switch among four stacked
 * page panels (dashboard, options, file paths, updates), plus a footer holding the status line and
 * the play button. The constructor first turns command-line switches into readonly flags and may
 * store a game path, then lays out every control at fixed coordinates and wires handlers that
 * write to the shared store and save it at once. Path changes go through ShowPaths, which ends in
 * RefreshDashboard, so the dashboard follows every change. Update checks and downloads run on pool
 * threads and report back through Ui, while updateBusy and installingUpdate block overlapping
 * runs, playing and closing. Once the window is shown, FirstStart checks for the runtime
 * executable, asks for the game folder, and then either plays at once or checks for updates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace OceanDrive {
internal partial class MainForm : ScaledForm {
        /// <summary>
        /// Loaded once per launcher run. Every setting on every page is read from and written to
        /// this one store, and a change only lasts once Save is called.
        /// </summary>
        readonly Store store = Store.Load();
        /// <summary>
        /// Detected once. Its Gb value picks the first-run resolution, and its Name heads the
        /// dashboard summary.
        /// </summary>
        readonly Card card = Card.Detect();
        /// <summary>
        /// Folder of the running launcher executable. The runtime executables, the bundled
        /// streamline candidate, the shortcut's working directory and the update install target are
        /// all resolved against it.
        /// </summary>
        readonly string here = Path.GetDirectoryName(Application.ExecutablePath);
        readonly TextBox gameBox;
        readonly TextBox streamlineBox;
        readonly TextBox cacheBox;
        readonly TextBox extraBox;
        readonly Label status;
        readonly OptionsPanel panel;
        /// <summary>
        /// Parallel to navigation: button i shows pages[i]. Both lists are filled from the same
        /// names array, and SelectPage indexes them together.
        /// </summary>
        readonly List<Panel> pages = new List<Panel>();
        readonly List<Button> navigation = new List<Button>();
        readonly Panel shellSidebar;
        readonly Panel shellFooter;
        readonly Label pageTitle;
        readonly Label pageSubtitle;
        readonly Label libraryState;
        readonly Label libraryPath;
        readonly Label settingsSummary;
        readonly Label updateStatus;
        readonly Label updateVersion;
        readonly TextBox feedBox;
        readonly TextBox releaseNotes;
        readonly Button checkUpdates;
        readonly Button installUpdate;
        readonly Button playButton;
        readonly ProgressBar updateProgress;
        /// <summary>
        /// Release that the last check found newer than the installed version, or null.
        /// DownloadUpdate does nothing without it.
        /// </summary>
        ReleaseUpdate availableUpdate;
        /// <summary>
        /// Set for the whole of a check or a download, so neither can start while the other runs.
        /// </summary>
        bool updateBusy;
        /// <summary>
        /// Set only during a download or install. While it is set, Play and closing the window are
        /// refused and the install button acts as a cancel button.
        /// </summary>
        bool installingUpdate;
        /// <summary>
        /// Volatile because the UI thread sets it and the download thread reads it inside the
        /// progress callback.
        /// </summary>
        volatile bool cancelUpdate;
        /// <summary>
        /// Started by Start once the game process runs, and stopped in BackToLauncher. Each tick
        /// calls Watch.
        /// </summary>
        readonly System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer();
        CreditsForm credits;
        LoadingForm loading;
        MenuForm menu;
        /// <summary>
        /// The running title process, null when none runs. It blocks update checks and downloads,
        /// and while it is set, closing the window only hides it.
        /// </summary>
        Process game;
        /// <summary>
        /// The helper process RunTool is waiting on, or null. The loading form's Skip and Cancel
        /// kill it through this field.
        /// </summary>
        Process tool;
        /// <summary>
        /// Volatile because the loading form's Cancel sets it on the UI thread and the prepare
        /// thread reads it between stages.
        /// </summary>
        volatile bool cancelled;
        StreamWriter log;
        string logPath = "";
        /// <summary>
        /// Main window handle of the game, zero until Watch first sees one. It decides the exit
        /// message and which screen the menu is centred on.
        /// </summary>
        IntPtr window = IntPtr.Zero;
        /// <summary>
        /// When set, FormClosing lets the window close instead of hiding it, and Watch ends the
        /// application once the game exits.
        /// </summary>
        bool quitting;
        /// <summary>
        /// Set by --play or --prepare. FirstStart then calls Play without waiting for a click, as
        /// long as a game is stored.
        /// </summary>
        readonly bool playAtOnce;
        /// <summary>
        /// Set only by --prepare. Prepare then exits the application after the pipeline stage
        /// instead of starting the title.
        /// </summary>
        readonly bool prepareOnly;
        /// <summary>
        /// This flag and the ones below are set by exact command-line switches and read only in
        /// Play. Some overwrite an environment variable there; others add theirs only when it is
        /// absent.
        /// </summary>
        readonly bool vehicleTrace;
        readonly bool titleBindings;
        readonly bool inputAudit;
        readonly bool saveAudit;
        readonly bool victyx;
        readonly bool reuseTableConstants;
        readonly bool nativeRootTables;
        readonly bool nativeComputeTables;
        readonly bool nativeIndirectDraws;
        readonly bool prepareSingleIndirect;
        readonly bool indirectBufferHint;
        readonly bool batchResourceRetire;
        readonly bool nativeSingleGraphics;
        readonly bool directRendering;
        readonly bool compiledRefresh;
        readonly bool disjointRefreshFront;
        readonly bool journalBatches;
        readonly bool compiledDetile;
        readonly bool directTextureUploads;
        readonly bool fragmentedTextureReads;
        readonly bool packedUploadFills;
        readonly bool streamUploads;
        readonly bool reuseVramBlocks;

        /// <summary>
        /// Evaluated on every access, so turning the diagnostic setting on or off changes which
        /// executable the next tool or game run uses.
        /// </summary>
        string Victory {
            get { return Path.Combine(here, Settings.Diag(store) ? "victory-diag.exe" : "victory.exe"); }
        }

        public MainForm(string[] args) {
            // Each argument is compared exactly and case-sensitively, and unknown arguments are
            // ignored. A later "--play" or "--prepare" only adds to what was already set.
            for (int a = 0; a < args.Length; a++) {
                if (args[a] == "--play") { playAtOnce = true; }
                else if (args[a] == "--vehicle-trace") { vehicleTrace = true; }
                else if (args[a] == "--title-bindings") { titleBindings = true; }
                else if (args[a] == "--input-audit") { inputAudit = true; }
                else if (args[a] == "--save-audit") { saveAudit = true; }
                else if (args[a] == "--victyx") { victyx = true; }
                else if (args[a] == "--reuse-table-constants") { reuseTableConstants = true; }
                else if (args[a] == "--native-root-tables") { nativeRootTables = true; }
                else if (args[a] == "--native-compute-tables") { nativeComputeTables = true; }
                else if (args[a] == "--native-indirect-draws") { nativeIndirectDraws = true; }
                else if (args[a] == "--prepare-single-indirect") { prepareSingleIndirect = true; }
                else if (args[a] == "--indirect-buffer-hint") { indirectBufferHint = true; }
                else if (args[a] == "--batch-resource-retire") { batchResourceRetire = true; }
                else if (args[a] == "--native-single-graphics") { nativeSingleGraphics = true; }
                else if (args[a] == "--direct-rendering") { directRendering = true; }
                else if (args[a] == "--compiled-refresh") { compiledRefresh = true; }
                else if (args[a] == "--disjoint-refresh-front") { disjointRefreshFront = true; }
                else if (args[a] == "--journal-batches") { journalBatches = true; }
                else if (args[a] == "--compiled-detile") { compiledDetile = true; }
                else if (args[a] == "--direct-texture-uploads") { directTextureUploads = true; }
                else if (args[a] == "--fragmented-texture-reads") { fragmentedTextureReads = true; }
                else if (args[a] == "--packed-upload-fills") { packedUploadFills = true; }
                else if (args[a] == "--stream-uploads") { streamUploads = true; }
                else if (args[a] == "--reuse-vram-blocks") { reuseVramBlocks = true; }
                else if (args[a] == "--prepare") { playAtOnce = true; prepareOnly = true; }
                else if (args[a] == "--game" && a + 1 < args.Length) {
                    // The pre-increment consumes the value, so a path is never read as a switch on
                    // the next pass. A trailing "--game" with no value fails the bounds check and
                    // is ignored.
                    string given = args[++a];
                    // A file path is taken as given and a folder is searched with FindExecutable.
                    // Anything else yields null, which leaves the stored game unchanged.
                    string found = File.Exists(given) ? given : Directory.Exists(given) ? Settings.FindExecutable(given) : null;
                    if (found != null) {
                        // Stored as a full path, so later File.Exists and GetDirectoryName calls
                        // do not depend on the working directory.
                        store.Set("game_exe", Path.GetFullPath(found));
                        store.Save();
                    }
                }
            }
            Text = Brand.Title;
            Theme.StyleWindow(this);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Back;
            AutoScaleMode = AutoScaleMode.None;
            // The fixed layout fits this size: the sidebar is 740 high, and the footer at y 630
            // plus its 110 height ends at 740. OnLoad re-fits both to the real client size.
            ClientSize = new Size(1000, 740);

            // The sidebar is 208 wide, and the footer is placed to start at x 208 beside it.
            Panel sidebar = new Panel { BackColor = Theme.Panel, Location = Point.Empty, Size = new Size(208, 740) };
            shellSidebar = sidebar;
            PictureBox logo = new PictureBox { Image = Brand.AppIcon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(24, 26), Size = new Size(38, 38) };
            sidebar.Controls.Add(logo);
            Label wordmark = Theme.Label("Ocean\nDrive", Brand.Wordmark, Theme.Text);
            wordmark.Location = new Point(20, 80);
            sidebar.Controls.Add(wordmark);
            Label byline = Theme.Label("by BravoTor", Theme.Body, Theme.Dim);
            byline.Location = new Point(24, 178);
            sidebar.Controls.Add(byline);
            string[] names = new string[] { "Play", "Graphics & system", "Files", "Updates" };
            for (int index = 0; index < names.Length; index++) {
                // A per-iteration copy for the closure. A C# for-loop variable is shared by all
                // iterations, so capturing index directly would make every button select page 4,
                // which is out of range.
                int selected = index;
                Button nav = Theme.Button(names[index], false);
                // Stacked 46 apart: y 242, 288, 334 and 380, leaving room before the keyboard
                // button at 446.
                nav.Location = new Point(16, 242 + index * 46);
                nav.Size = new Size(176, 40);
                nav.TextAlign = ContentAlignment.MiddleLeft;
                nav.Padding = new Padding(12, 0, 0, 0);
                nav.FlatAppearance.BorderSize = 0;
                nav.Click += delegate { SelectPage(selected); };
                navigation.Add(nav);
                sidebar.Controls.Add(nav);
            }
            Button keys = Theme.Button("Keyboard & mouse", false);
            keys.Location = new Point(16, 446);
            keys.Size = new Size(176, 36);
            keys.Click += delegate {
                // Modal and disposed by the using block. The launcher waits until it closes.
                using (ControlsForm form = new ControlsForm(false)) { form.ShowDialog(this); }
            };
            sidebar.Controls.Add(keys);
            Button creditsButton = Theme.Button("Credits", false);
            creditsButton.Location = new Point(16, 550);
            creditsButton.Size = new Size(176, 34);
            creditsButton.Click += delegate { ShowCredits(); };
            sidebar.Controls.Add(creditsButton);
            Button follow = Theme.Button("Follow BravoTor on X", false);
            follow.Location = new Point(16, 592);
            follow.Size = new Size(176, 34);
            follow.Click += delegate { Process.Start("https://x.com/BravoTor"); };
            sidebar.Controls.Add(follow);
            Label version = Theme.Label("Version " + Updates.Version, Theme.Small, Theme.Dim);
            version.Location = new Point(24, 690);
            sidebar.Controls.Add(version);
            Controls.Add(sidebar);

            pageTitle = Theme.Label("Play", Theme.Head, Theme.Text);
            pageTitle.Location = new Point(244, 27);
            Controls.Add(pageTitle);
            pageSubtitle = Theme.Label("Your game, your settings. Ready when you are.", Theme.Body, Theme.Dim);
            pageSubtitle.Location = new Point(246, 65);
            Controls.Add(pageSubtitle);
            Panel rule = new Panel { BackColor = Theme.Panel, Location = new Point(244, 103), Size = new Size(720, 1) };
            Controls.Add(rule);
            // One panel per navigation name, all with the same bounds and hidden. SelectPage makes
            // exactly one of them visible.
            for (int index = 0; index < names.Length; index++) {
                Panel page = new Panel { Location = new Point(244, 124), Size = new Size(720, 486), AutoScroll = true, Visible = false };
                pages.Add(page);
                Controls.Add(page);
            }

            Label heading = Theme.Label(Brand.Name, Scaling.Font("Bahnschrift", 38f, FontStyle.Bold), Theme.Text);
            heading.Location = new Point(0, 8);
            pages[0].Controls.Add(heading);
            Label welcome = Theme.Label("Make yourself at home. Your settings are saved automatically.", Theme.Body, Theme.Dim);
            welcome.Location = new Point(3, 83);
            pages[0].Controls.Add(welcome);
            libraryState = Theme.Label("", Scaling.Font("Segoe UI Semibold", 15f), Theme.Text);
            libraryState.Location = new Point(3, 160);
            pages[0].Controls.Add(libraryState);
            // Fixed size with AutoEllipsis, so a long game path is cut off with an ellipsis
            // instead of running past the page.
            libraryPath = new Label { Font = Theme.Body, ForeColor = Theme.Dim, Location = new Point(4, 198), Size = new Size(688, 40), AutoEllipsis = true };
            pages[0].Controls.Add(libraryPath);
            Button changeGame = Theme.Button("Change game folder", false);
            changeGame.Location = new Point(4, 250);
            changeGame.Size = new Size(184, 36);
            changeGame.Click += delegate { PickGame(); };
            pages[0].Controls.Add(changeGame);
            Panel divider = new Panel { BackColor = Theme.Panel, Location = new Point(4, 318), Size = new Size(684, 1) };
            pages[0].Controls.Add(divider);
            Label setupTitle = Theme.Label("Your current setup", Scaling.Font("Segoe UI Semibold", 12f), Theme.Text);
            setupTitle.Location = new Point(4, 341);
            pages[0].Controls.Add(setupTitle);
            // Given a fixed size so the two-line text written by RefreshDashboard wraps inside it.
            settingsSummary = new Label { Font = Theme.Body, ForeColor = Theme.Dim, Location = new Point(4, 378), Size = new Size(684, 78) };
            pages[0].Controls.Add(settingsSummary);

            // Only applies on a run that has no stored resolution. A card reported with more than
            // 0 and less than 11 GB, for example 8, gets "1080"; an undetected card (0) or a 12 GB
            // card keeps the default.
            if (!store.Has("resolution") && card.Gb > 0 && card.Gb < 11) { store.Set("resolution", "1080"); }
            // Only searched before any "dlss" choice exists and while no interposer folder is
            // known. Otherwise the stored choices stand.
            if (!store.Has("dlss") && Settings.StreamlineDir(store).Length == 0) { FindStreamline(); }

            Button recommended = Theme.Button("Recommended settings", false);
            recommended.Location = new Point(0, 0);
            recommended.Size = new Size(194, 36);
            recommended.Click += delegate {
                // Ask returns true when the user applied the recommendation. Fill then reloads the
                // options from the store so they show the new values.
                if (Recommended.Ask(this, store, card, false)) {
                    panel.Fill();
                    RefreshDashboard();
                    status.Text = "Recommended settings applied.";
                }
            };
            pages[1].Controls.Add(recommended);
            Button pageCredits = Theme.Button("Credits", false);
            pageCredits.Location = new Point(206, 0);
            pageCredits.Size = new Size(94, 36);
            pageCredits.Click += delegate { ShowCredits(); };
            pages[1].Controls.Add(pageCredits);
            Label applyNote = Theme.Label("Changes apply the next time you start the game.", Theme.Small, Theme.Dim);
            applyNote.Location = new Point(0, 51);
            pages[1].Controls.Add(applyNote);
            panel = new OptionsPanel(store, card, false, 680);
            panel.Location = new Point(0, 84);
            // Any option change rewrites the dashboard summary, so the play page follows the
            // options page without saving anything extra.
            panel.Changed += delegate(Opt o) { RefreshDashboard(); };
            pages[1].Controls.Add(panel);
            // The advanced section is placed below the panel's actual bottom edge, so it moves
            // with however tall the options panel turned out.
            int top = panel.Bottom + 24;
            Label advancedTitle = Theme.Label("Advanced runtime switches", Scaling.Font("Segoe UI Semibold", 12f), Theme.Text);
            advancedTitle.Location = new Point(0, top);
            pages[1].Controls.Add(advancedTitle);
            Label advancedNote = Theme.Label("Optional. One NAME=value per line; overrides the settings above.", Theme.Small, Theme.Dim);
            advancedNote.Location = new Point(0, top + 31);
            pages[1].Controls.Add(advancedNote);
            extraBox = new TextBox {
                Multiline = true, ScrollBars = ScrollBars.Vertical, BackColor = Theme.Panel, ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle, Font = Scaling.Font("Consolas", 9f),
                Location = new Point(0, top + 59), Size = new Size(680, 90)
            };
            // The store keeps lines separated by \n, but a multiline TextBox only breaks lines at
            // \r\n. The Leave handler strips the \r again, so the stored form round-trips.
            extraBox.Text = store.Get("extra", "").Replace("\n", "\r\n");
            // Leave may not fire before the window closes or Play starts, so both of those save
            // the same text again.
            extraBox.Leave += delegate {
                store.Set("extra", extraBox.Text.Replace("\r", ""));
                store.Save();
            };
            pages[1].Controls.Add(extraBox);
            // Lets the page scroll far enough to reach the bottom of the extra box, with a
            // 20-pixel margin.
            pages[1].AutoScrollMinSize = new Size(0, extraBox.Bottom + 20);

            // Three rows 105 apart. Each returns its read-only box, which ShowPaths fills.
            gameBox = PathRow("Game folder", 0, 0, 684, PickGame, pages[2]);
            streamlineBox = PathRow("NVIDIA Streamline", 0, 105, 684, PickStreamline, pages[2]);
            cacheBox = PathRow("Shader & pipeline cache", 0, 210, 684, PickCache, pages[2]);
            Label filesNote = Theme.Label("Ocean Drive updates never include or replace your game files.", Theme.Small, Theme.Dim);
            filesNote.Location = new Point(0, 318);
            pages[2].Controls.Add(filesNote);
            Button openLogs = Theme.Button("Open logs folder", false);
            openLogs.Location = new Point(0, 370);
            openLogs.Size = new Size(160, 36);
            openLogs.Click += delegate {
                // Created first, so the folder opens even before any run has written a log.
                Directory.CreateDirectory(Store.LogDir);
                Process.Start("explorer.exe", "\"" + Store.LogDir + "\"");
            };
            pages[2].Controls.Add(openLogs);
            Button shortcut = Theme.Button("Create desktop shortcut", false);
            shortcut.Location = new Point(174, 370);
            shortcut.Size = new Size(208, 36);
            shortcut.Click += delegate {
                status.Text = MakeShortcut() ? "Desktop shortcut created." : "Could not create the shortcut. Try moving Ocean Drive to a writable folder.";
            };
            pages[2].Controls.Add(shortcut);

            updateVersion = Theme.Label("Installed: Ocean Drive " + Updates.Version, Scaling.Font("Segoe UI Semibold", 14f), Theme.Text);
            updateVersion.Location = new Point(0, 4);
            pages[3].Controls.Add(updateVersion);
            updateStatus = new Label { Font = Theme.Body, ForeColor = Theme.Dim, Location = new Point(0, 46), Size = new Size(684, 57), Text = "Check for a newer release. Your settings and game files stay in place." };
            pages[3].Controls.Add(updateStatus);
            checkUpdates = Theme.Button("Check for updates", false);
            checkUpdates.Location = new Point(0, 115);
            checkUpdates.Size = new Size(170, 36);
            checkUpdates.Click += delegate { CheckForUpdates(false); };
            pages[3].Controls.Add(checkUpdates);
            installUpdate = Theme.Button("Download & install", true);
            installUpdate.Location = new Point(184, 115);
            installUpdate.Size = new Size(190, 36);
            installUpdate.Enabled = false;
            // While a download runs, the same button cancels it. The flag is read by the download
            // thread's progress callback, and the button stays disabled until that thread's
            // cleanup restores it.
            installUpdate.Click += delegate {
                if (installingUpdate) {
                    cancelUpdate = true;
                    installUpdate.Enabled = false;
                    updateStatus.Text = "Canceling download...";
                    return;
                }
                DownloadUpdate();
            };
            pages[3].Controls.Add(installUpdate);
            // Shown only during a download. Its default range of 0 to 100 matches the percent
            // values the progress callback posts.
            updateProgress = new ProgressBar { Location = new Point(0, 166), Size = new Size(684, 6), Visible = false };
            pages[3].Controls.Add(updateProgress);
            releaseNotes = new TextBox {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
                Font = Theme.Body, BackColor = Theme.Back, ForeColor = Theme.Text,
                Location = new Point(0, 191), Size = new Size(684, 102),
                Text = "Release notes will appear here when an update is available."
            };
            pages[3].Controls.Add(releaseNotes);
            Label feedLabel = Theme.Label("Update feed", Theme.Body, Theme.Text);
            feedLabel.Location = new Point(0, 315);
            pages[3].Controls.Add(feedLabel);
            // Shows the last accepted feed. CheckForUpdates only saves the text back after the
            // HTTPS check accepts it.
            feedBox = new TextBox {
                Location = new Point(0, 343), Size = new Size(684, 26), BackColor = Theme.Panel, ForeColor = Theme.Text, Font = Theme.Body,
                Text = store.Get("update_feed", "https://updates.example/updates/stable.json"),
                AccessibleName = "Trusted HTTPS update feed"
            };
            pages[3].Controls.Add(feedBox);
            Label feedNote = new Label {
                Text = "Use BravoTor's official feed, or a mirror you trust. The feed controls which software is installed.",
                Font = Theme.Small, ForeColor = Theme.Dim, Location = new Point(0, 381), Size = new Size(684, 38)
            };
            pages[3].Controls.Add(feedNote);
            // Defaults to "1", so the box is checked unless the user turned it off before.
            CheckBox autoUpdates = new CheckBox {
                Text = "Check for updates when the launcher opens", AutoSize = true, Location = new Point(0, 435),
                Font = Theme.Body, ForeColor = Theme.Text, Checked = store.Get("auto_updates", "1") == "1"
            };
            autoUpdates.CheckedChanged += delegate {
                store.Set("auto_updates", autoUpdates.Checked ? "1" : "0");
                store.Save();
            };
            pages[3].Controls.Add(autoUpdates);

            Panel footer = new Panel { BackColor = Theme.Panel, Location = new Point(208, 630), Size = new Size(792, 110) };
            shellFooter = footer;
            // Fixed position inside the footer. OnLoad later narrows it to end before the play
            // button.
            status = new Label { Font = Theme.Small, ForeColor = Theme.Dim, Location = new Point(36, 20), Size = new Size(440, 68), Text = "Your settings are saved automatically. F1 opens them while playing." };
            footer.Controls.Add(status);
            playButton = Theme.Button("Play game", true);
            playButton.Location = new Point(512, 27);
            playButton.Size = new Size(244, 52);
            playButton.Click += delegate { Play(); };
            footer.Controls.Add(playButton);
            Controls.Add(footer);
            // Enter starts the game. SelectPage changes this while the updates page is shown.
            AcceptButton = playButton;
            // Called only after all pages and navigation buttons exist, because it touches both
            // lists and the title labels.
            SelectPage(0);
            // With a 40 ms interval, Watch runs about 25 times a second while the game is tracked.
            watch.Interval = 40;
            watch.Tick += delegate { Watch(); };
            // Runs on Shown, so the dialogs FirstStart may open have a visible owner window.
            Shown += delegate { FirstStart(); };
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                // Saved before the checks below, so the advanced text is kept even when closing is
                // refused.
                store.Set("extra", extraBox.Text.Replace("\r", ""));
                store.Save();
                // The update worker still owns the install files and the UI, so the close is
                // refused until it finishes.
                if (installingUpdate) {
                    e.Cancel = true;
                    status.Text = "Please wait for the update operation to finish.";
                    return;
                }
                // While the game runs, the window is hidden instead of closed, so the timer, the
                // key handling and the F1 menu keep working. A quit through the menu or an install
                // sets quitting and lets the close go through.
                if (game != null && !quitting) {
                    e.Cancel = true;
                    Hide();
                }
            };
            // Fills the path boxes and, through RefreshDashboard, the play page. Fill loads the
            // option controls from the store.
            ShowPaths();
            panel.Fill();
        }

        /// <summary>
        /// Keeps a single credits window. A modeless form is disposed when closed, so the next
        /// click creates a new one; otherwise the open one is brought forward.
        /// </summary>
        void ShowCredits() {
            if (credits == null || credits.IsDisposed) {
                credits = new CreditsForm();
                credits.Show(this);
            } else {
                credits.Activate();
            }
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            // Layout is recomputed here from the real client size. measured is the margin unit; at
            // the design sizes it is 208 / 6 = 34 in integer division.
            AutoScroll = false;
            AutoScrollMinSize = Size.Empty;
            shellSidebar.Height = ClientSize.Height;
            shellFooter.Top = ClientSize.Height - shellFooter.Height;
            shellFooter.Width = ClientSize.Width - shellFooter.Left;
            int measured = shellFooter.Left / 6;
            // At the design sizes: the footer is 1000 − 208 = 792 wide, the play button sits at
            // 792 − 34 − 244 = 514, and the status label gets 514 − 36 − 34 = 444.
            playButton.Left = shellFooter.Width - measured - playButton.Width;
            status.Width = Math.Max(40, playButton.Left - status.Left - measured);
            foreach (Panel page in pages) {
                // At the design sizes each page becomes 630 − 124 − 17 = 489 high and 1000 − 244 −
                // 34 = 722 wide. The Max floors stop a small client area from giving negative
                // sizes.
                page.Height = Math.Max(80, shellFooter.Top - page.Top - measured / 2);
                page.Width = Math.Max(160, ClientSize.Width - page.Left - measured);
            }
            pageSubtitle.AutoSize = false;
            pageSubtitle.AutoEllipsis = true;
            // Fixed to a page's width with ellipsis, so a long subtitle is cut off instead of
            // running under the edge.
            pageSubtitle.Size = new Size(pages[0].Width, measured);
            shellSidebar.AutoScroll = true;
        }
        /// <summary>
        /// Expects an index from 0 to 3: the subtitle array has four entries, and both lists are
        /// indexed with it.
        /// </summary>
        void SelectPage(int selected) {
            string[] subtitle = new string[] {
                "Your game, your settings. Ready when you are.",
                "Tune the picture, performance and runtime.",
                "Keep your game, runtime and cache in the right place.",
                "New builds, without setting everything up again."
            };
            for (int page = 0; page < pages.Count; page++) {
                pages[page].Visible = page == selected;
                navigation[page].BackColor = page == selected ? Theme.Accent : Theme.Panel;
                navigation[page].ForeColor = page == selected ? Theme.Back : Theme.Text;
                navigation[page].AccessibleDescription = page == selected ? "Selected page" : "Open page";
            }
            // Taken from the button text, so after a check finds a release, the updates title also
            // reads "Updates (new)".
            pageTitle.Text = navigation[selected].Text;
            pageSubtitle.Text = subtitle[selected];
            // On the updates page, Enter runs a check instead of starting the game.
            AcceptButton = selected == 3 ? checkUpdates : playButton;
        }
        void RefreshDashboard() {
            string game = store.Get("game_exe", "");
            // Connected only if the stored file exists right now, so a moved or deleted game shows
            // the connect prompt again.
            bool connected = File.Exists(game);
            libraryState.Text = connected ? "Game folder connected" : "Connect your game folder";
            libraryState.ForeColor = connected ? Theme.Text : Theme.Accent;
            libraryPath.Text = connected ? Path.GetDirectoryName(game) : "Choose the folder containing your own copy to get started.";
            string resolution = store.Get("resolution", "1080");
            // The resolution gets a "p" suffix except for "4k", so "1080" shows as "1080p". Frame
            // generation "0" shows "off", "1" shows "2x", and any other stored value, such as "3",
            // is shown as stored.
            settingsSummary.Text = (card.Name.Length > 0 ? card.Name : "Graphics adapter not detected")
                + "\r\n" + resolution + (resolution == "4k" ? "" : "p")
                + "  /  DLSS: " + store.Get("dlss", "balanced")
                + "  /  Frame generation: " + (store.Get("framegen", "1") == "0" ? "off" : store.Get("framegen", "1") == "1" ? "2x" : store.Get("framegen", "1"));
        }

        /// <summary>
        /// Adds a label, a read-only box 34 pixels below it and a Browse button at the right edge
        /// to parent. With w = 684 the box is 572 wide and the button starts at x 584. Clicking the
        /// button calls pick.
        /// </summary>
        TextBox PathRow(string label, int x, int y, int w, Action pick, Control parent) {
            Label l = Theme.Label(label, Scaling.Font("Segoe UI Semibold", 11), Theme.Text);
            l.Location = new Point(x, y);
            TextBox box = new TextBox();
            box.ReadOnly = true;
            box.BackColor = Theme.Panel;
            box.ForeColor = Theme.Text;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Font = Theme.Body;
            box.AccessibleName = label;
            box.Location = new Point(x, y + 34);
            box.Width = w - 112;
            Button b = Theme.Button("Browse...", false);
            b.Location = new Point(x + w - 100, y + 30);
            b.Size = new Size(100, 34);
            b.AccessibleName = "Browse " + label;
            b.Click += delegate { pick(); };
            parent.Controls.AddRange(new Control[] { l, box, b });
            return box;
        }

        void CheckForUpdates(bool quiet) {
            // No check while one is running, while the game or its loading stage is active.
            if (updateBusy || game != null || loading != null) { return; }
            string feed = feedBox.Text.Trim();
            // An address the HTTPS check rejects ends here: its message is shown, and nothing is
            // saved or started.
            try { Updates.Https(feed); } catch (Exception e) { updateStatus.Text = e.Message; return; }
            store.Set("update_feed", feed);
            store.Save();
            updateBusy = true;
            availableUpdate = null;
            checkUpdates.Enabled = false;
            installUpdate.Enabled = false;
            updateStatus.Text = "Checking for a new release...";
            // The network request runs on a pool thread. Every control change goes back to the
            // form thread through Ui.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                try {
                    ReleaseUpdate release = Updates.Check(feed);
                    // Versions compare as System.Version, so 1.10 is newer than 1.9. Compared here,
                    // so a version that isn't one is reported below like any failed check.
                    bool newer = new Version(release.version) > new Version(Updates.Version);
                    Ui(delegate {
                        // Set on the form thread, so DownloadUpdate, which also runs there, sees a
                        // consistent value.
                        availableUpdate = newer ? release : null;
                        updateVersion.Text = "Installed: " + Updates.Version + (newer ? "  /  Available: " + release.version : "  /  Up to date");
                        updateStatus.Text = newer ? "A new release is ready. Download it when you are done playing; the launcher will restart after installation." : "You have the latest version on this feed.";
                        releaseNotes.Text = string.IsNullOrEmpty(release.notes) ? "No release notes provided." : release.notes.Replace("\n", "\r\n");
                        installUpdate.Enabled = newer;
                        // quiet is true only for the automatic check at startup. Only then is the
                        // footer used to announce the release, because the updates page may not be
                        // open.
                        if (newer) { navigation[3].Text = "Updates (new)"; if (quiet) { status.Text = "Ocean Drive " + release.version + " is available in Updates."; } }
                    });
                } catch (Exception e) {
                    // A 404 answer from the feed gets its own message. Every other failure,
                    // including a version string System.Version cannot parse, gets the generic
                    // one.
                    string message = e is System.Net.WebException we && we.Response is System.Net.HttpWebResponse response
                        && response.StatusCode == System.Net.HttpStatusCode.NotFound
                        ? "No update feed has been published at this address yet. You can keep playing, or enter the published feed URL below."
                        : "Could not check for updates: " + e.Message + " You can keep playing and try again later.";
                    Ui(delegate { updateStatus.Text = message; });
                } finally { Ui(delegate { updateBusy = false; checkUpdates.Enabled = true; }); }
            });
        }

        void DownloadUpdate() {
            if (updateBusy || availableUpdate == null || game != null || loading != null) { return; }
            // A local copy, so the worker thread uses the release chosen at click time even if
            // availableUpdate changes later.
            ReleaseUpdate release = availableUpdate;
            updateBusy = true;
            installingUpdate = true;
            cancelUpdate = false;
            checkUpdates.Enabled = false;
            installUpdate.Text = "Cancel download";
            // Playing is blocked until the download ends or fails. Play also checks
            // installingUpdate.
            playButton.Enabled = false;
            updateProgress.Visible = true;
            updateProgress.Value = 0;
            updateStatus.Text = "Downloading Ocean Drive " + release.version + "...";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                bool installed = false; string work = null;
                try {
                    long last = -1;
                    work = Updates.Download(release, delegate(long bytes) {
                        // Throwing from the callback is what stops the download. The exception's
                        // message reaches the catch below and is shown as the reason.
                        if (cancelUpdate) { throw new OperationCanceledException("Download canceled. Your installed version is unchanged."); }
                        // Whole percent values. For example, 52,428,800 of 104,857,600 bytes gives
                        // 50, and the UI is only updated when the percent changes, so at most
                        // about 101 updates are posted.
                        long percent = bytes * 100 / release.size;
                        if (percent == last) { return; }
                        last = percent;
                        Ui(delegate { updateProgress.Value = (int)Math.Min(100, percent); updateStatus.Text = string.Format("Downloading {0}: {1:0.0} / {2:0.0} MB. Your installed version is unchanged until verification finishes.", release.version, bytes / 1048576.0, release.size / 1048576.0); });
                    });
                    // Checked again after the download returns, because a cancel pressed after the
                    // last callback would otherwise still install.
                    if (cancelUpdate) { throw new OperationCanceledException("Update canceled. Your installed version is unchanged."); }
                    // The game fields are read from this worker thread. If a run started during
                    // the download, nothing is installed and the download is discarded.
                    if (game != null || loading != null || tool != null) { throw new IOException("Close the game before installing the update."); }
                    Updates.Install(work, here);
                    installed = true;
                    // installingUpdate is cleared and quitting set before Close, so FormClosing
                    // neither refuses the close nor only hides the window.
                    Ui(delegate { updateBusy = false; installingUpdate = false; quitting = true; Close(); });
                } catch (Exception e) {
                    Ui(delegate { updateStatus.Text = "Update not installed: " + e.Message; });
                } finally {
                    // Without a finished install, the downloaded work is discarded. Errors while
                    // removing it are ignored so the UI reset below still runs.
                    if (!installed && work != null) { try { Updates.Discard(work); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                    // Restores every control the download changed. After a successful install the
                    // window is closing, so nothing is restored.
                    if (!installed) { Ui(delegate { updateBusy = false; installingUpdate = false; checkUpdates.Enabled = true; installUpdate.Enabled = true; installUpdate.Text = "Download & install"; playButton.Enabled = true; updateProgress.Visible = false; }); }
                }
            });
        }
        /// <summary>
        /// Shows placeholders for unset values. The cache box names the default folder because an
        /// empty cache setting means the default is used.
        /// </summary>
        void ShowPaths() {
            string game = store.Get("game_exe", "");
            gameBox.Text = game.Length > 0 ? Path.GetDirectoryName(game) : "(not set)";
            string sl = Settings.StreamlineDir(store);
            streamlineBox.Text = sl.Length > 0 ? sl : "(not set: no DLSS)";
            string cache = Settings.CacheDir(store);
            cacheBox.Text = cache.Length > 0 ? cache : "(default: " + Settings.DefaultCacheDir + ")";
            RefreshDashboard();
        }

        // The first launch: say hello, ask for the game folder.
        void FirstStart() {
            // Without the runtime executable, nothing else runs: no game prompt, no shortcut, no
            // autoplay and no update check.
            if (!File.Exists(Victory)) {
                status.Text = "victory.exe is not beside this launcher. Keep the files of the release together.";
                return;
            }
            bool haveGame = File.Exists(store.Get("game_exe", ""));
            if (!haveGame) {
                MessageBox.Show(this, "Welcome.\n\nChoose the folder that holds your own copy of the title (the folder with its .exe). It is asked once.", Brand.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                PickGame();
                // Read again because the user may have cancelled the folder dialog.
                haveGame = File.Exists(store.Get("game_exe", ""));
            }
            // The shortcut is offered at most once. The flag is set even when MakeShortcut fails,
            // so a failure is not retried on later starts.
            if (haveGame && store.Get("ocean_drive_shortcut_made", "0") != "1") {
                if (MakeShortcut()) { status.Text = "A shortcut to this launcher was put on the desktop."; }
                store.Set("ocean_drive_shortcut_made", "1");
                store.Save();
            }
            // A --play or --prepare start goes straight to Play and skips the automatic update
            // check.
            if (playAtOnce && haveGame) { Play(); return; }
            if (store.Get("auto_updates", "1") == "1") { CheckForUpdates(true); }
        }

        void PickGame() {
            // Repeats only while the user answers Retry. Cancelling the folder dialog, a found
            // executable, or any other answer ends the loop.
            for (;;) {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                    dialog.Description = "The folder that holds your own copy of the title (the folder with its .exe).";
                    dialog.ShowNewFolderButton = false;
                    string game = store.Get("game_exe", "");
                    // Opens at the folder of the current game, if one is stored.
                    if (game.Length > 0) { dialog.SelectedPath = Path.GetDirectoryName(game); }
                    if (dialog.ShowDialog(this) != DialogResult.OK) { break; }
                    string found = Settings.FindExecutable(dialog.SelectedPath);
                    if (found != null) {
                        store.Set("game_exe", found);
                        store.Save();
                        ShowPaths();
                        status.Text = "";
                        break;
                    }
                    if (MessageBox.Show(this, "The title's executable was not found in\n" + dialog.SelectedPath + "\n(nor one folder below). Choose another folder?", Brand.Name, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry) { break; }
                }
            }
        }

        // The folder at or below the given one (up to depth levels down) that holds sl.interposer.dll.
        static string InterposerFolder(string folder, int depth) {
            // Depth-first search that returns the first match. With depth 3,
            // streamline\bin\x64\sl.interposer.dll is found two levels below the starting folder.
            // Folders named development, arm64 or x86 (in any case) are skipped. A folder that
            // cannot be read gives null for itself only, and the search goes on with its siblings.
            try {
                if (File.Exists(Path.Combine(folder, "sl.interposer.dll"))) { return folder; }
                if (depth == 0) { return null; }
                foreach (string sub in Directory.GetDirectories(folder)) {
                    string name = Path.GetFileName(sub).ToLowerInvariant();
                    if (name == "development" || name == "arm64" || name == "x86") { continue; }
                    string found = InterposerFolder(sub, depth - 1);
                    if (found != null) { return found; }
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return null;
        }

        // The Streamline SDK: from an environment variable, else next to this launcher.
        // DLSS starts off when it is not found and no choice was made yet.
        void FindStreamline() {
            // The environment variable is tried first and the folder beside the launcher second.
            // The first candidate with an interposer found up to three levels down is stored.
            string[] candidates = new string[] { Environment.GetEnvironmentVariable("VICTORY_STREAMLINE_DIR"), Path.Combine(here, "streamline") };
            foreach (string candidate in candidates) {
                if (string.IsNullOrEmpty(candidate) || !Directory.Exists(candidate)) { continue; }
                string found = InterposerFolder(candidate, 3);
                if (found != null) {
                    store.Set("streamline_dir", found);
                    return;
                }
            }
            // With no interposer found, the "dlss" setting starts at "off", unless a choice was
            // made before.
            if (!store.Has("dlss")) { store.Set("dlss", "off"); }
        }

        void PickCache() {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                dialog.Description = "A folder for the launcher caches (translated shaders, pipelines: several GB). They are made again there on the next start (once). The old folder (" + Settings.DefaultCacheDir + " unless changed before) can then be deleted by hand. Choose the default folder to go back.";
                dialog.ShowNewFolderButton = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                // Picking the default folder stores "" (use the default). Both paths are compared
                // without trailing separators and ignoring case, so "C:\Cache\" and "c:\cache"
                // count as the same folder.
                string chosen = Path.GetFullPath(dialog.SelectedPath);
                string def = Settings.DefaultCacheDir.TrimEnd(Path.DirectorySeparatorChar);
                string given = chosen.TrimEnd(Path.DirectorySeparatorChar);
                bool back = string.Equals(given, def, StringComparison.OrdinalIgnoreCase);
                store.Set("cache_dir", back ? "" : chosen);
                store.Save();
                ShowPaths();
            }
        }

        void PickStreamline() {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                dialog.Description = "The folder of NVIDIA's Streamline SDK (the bundled runtime or your own compatible SDK; bin\\x64 holds sl.interposer.dll).";
                dialog.ShowNewFolderButton = false;
                if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                // The folder that actually holds the interposer is stored, not the chosen one. For
                // example, picking the SDK root stores its bin\x64 subfolder.
                string found = InterposerFolder(dialog.SelectedPath, 3);
                if (found == null) {
                    MessageBox.Show(this, "No sl.interposer.dll in that folder or below it.", Brand.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                store.Set("streamline_dir", found);
                // Finding the runtime turns "dlss" from off to balanced; any other choice is kept.
                // Fill updates the option controls to match.
                if (store.Get("dlss", "off") == "off") { store.Set("dlss", "balanced"); }
                store.Save();
                ShowPaths();
                panel.Fill();
            }
        }
        /// <summary>
        /// Writes a desktop .lnk through the shell link COM object. The link points at this
        /// launcher and starts in its folder. Any failure, COM or file, gives false.
        /// </summary>
        bool MakeShortcut() {
            try {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string link = Path.Combine(desktop, "Ocean Drive.lnk");
                IShellLinkW shortcut = (IShellLinkW)new ShellLinkObject();
                shortcut.SetPath(Application.ExecutablePath);
                shortcut.SetWorkingDirectory(here);
                shortcut.SetDescription(Brand.Title);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)shortcut).Save(link, false);
                return true;
            } catch (Exception) { return false; }
        }

    }
}
