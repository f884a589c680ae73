/*
 * Carries a launch from the play button to the running title and back. Play turns the store and
 * the command-line flags into an environment dictionary, shows the loading form, hides the
 * launcher and starts Prepare on a background thread. Prepare runs the runtime tool stages in turn
 * (an optional Direct3D 12 fetch, shader translation when the input token changed, pipeline
 * warm-up) and reports each through Stage and Ui, then hands over to Start on the form thread.
 * Start launches the title with its output written to a log, and the timer polls Watch until the
 * window appears or the process ends. BackToLauncher undoes the shared state (game, loading, menu,
 * log, window) on every way out, while "victory-key" lines in the title's output drive the F1 menu
 * and F2 capture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace OceanDrive {
internal partial class MainForm : ScaledForm {
        void Play() {
            // Ignored while a run is under way or an update is installing. RestartGame clears game
            // through BackToLauncher before calling this.
            if (game != null || loading != null || installingUpdate) { return; }
            // The advanced text is saved first, because the environment below is built from the
            // store.
            store.Set("extra", extraBox.Text.Replace("\r", ""));
            store.Save();
            if (!File.Exists(Victory)) { status.Text = "victory.exe is not beside this launcher."; return; }
            string exe = store.Get("game_exe", "");
            // With no valid game, the folder picker is shown once. If still nothing valid is
            // stored, Play stops silently.
            if (exe.Length == 0 || !File.Exists(exe)) { PickGame(); exe = store.Get("game_exe", ""); if (exe.Length == 0 || !File.Exists(exe)) { return; } }
            string memoryWarning = MemoryCheck.Warning();
            // The default button is No, so only an explicit Yes goes past the memory warning.
            if (memoryWarning != null && MessageBox.Show(this, memoryWarning, Brand.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return; }
            // Decided here on the form thread and passed to Prepare, which runs the fetch stage
            // only when this is true.
            bool fetchD3d12 = D3d12Check.Missing(here);
            if (fetchD3d12 && MessageBox.Show(this, "This is Windows 10. Its own Direct3D 12 refuses the root signatures the game's translated shaders need, and the game would stop at the start.\n\nMicrosoft's newer runtime (the D3D12 Agility SDK, D3D12Core.dll) takes them. Download it now from nuget.org (about 20 MB, once)?\n\nIt goes into the D3D12 folder beside victory.exe and is kept only when Microsoft signed it. It is Microsoft's, under Microsoft's licence (saved beside it).", Brand.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { status.Text = "On Windows 10 the game needs Microsoft's Direct3D 12 runtime beside victory.exe."; return; }
            Dictionary<string, string> env = Settings.Variables(store, card);
            if (titleBindings) { env["VICTORY_TITLE_BINDINGS"] = "1"; }
            if (directRendering) { env["VICTORY_DIRECT_RENDERING"] = "1"; }
            if (reuseTableConstants && !env.ContainsKey("VICTORY_TABLE_CONSTANT_REUSE")) { env["VICTORY_TABLE_CONSTANT_REUSE"] = "1"; }
            if (nativeRootTables && !env.ContainsKey("VICTORY_NATIVE_ROOT_TABLES")) { env["VICTORY_NATIVE_ROOT_TABLES"] = "1"; }
            if (nativeComputeTables && !env.ContainsKey("VICTORY_NATIVE_COMPUTE_TABLES")) { env["VICTORY_NATIVE_COMPUTE_TABLES"] = "1"; }
            if (nativeIndirectDraws && !env.ContainsKey("VICTORY_NATIVE_INDIRECT_DRAWS")) { env["VICTORY_NATIVE_INDIRECT_DRAWS"] = "1"; }
            if (prepareSingleIndirect && !env.ContainsKey("VICTORY_PREPARE_SINGLE_INDIRECT")) { env["VICTORY_PREPARE_SINGLE_INDIRECT"] = "1"; }
            if (indirectBufferHint && !env.ContainsKey("VICTORY_INDIRECT_BUFFER_HINT")) { env["VICTORY_INDIRECT_BUFFER_HINT"] = "1"; }
            if (batchResourceRetire && !env.ContainsKey("VICTORY_BATCH_RESOURCE_RETIRE")) { env["VICTORY_BATCH_RESOURCE_RETIRE"] = "1"; }
            if (nativeSingleGraphics && !env.ContainsKey("VICTORY_NATIVE_SINGLE_GRAPHICS")) { env["VICTORY_NATIVE_SINGLE_GRAPHICS"] = "1"; }
            if (compiledRefresh && !env.ContainsKey("VICTORY_COMPILED_REFRESH")) { env["VICTORY_COMPILED_REFRESH"] = "1"; }
            if (disjointRefreshFront && !env.ContainsKey("VICTORY_DISJOINT_REFRESH_FRONT")) { env["VICTORY_DISJOINT_REFRESH_FRONT"] = "1"; }
            if (journalBatches && !env.ContainsKey("VICTORY_JOURNAL_BATCHES")) { env["VICTORY_JOURNAL_BATCHES"] = "1"; }
            if (compiledDetile && !env.ContainsKey("VICTORY_COMPILED_DETILE")) { env["VICTORY_COMPILED_DETILE"] = "1"; }
            if (directTextureUploads && !env.ContainsKey("VICTORY_DIRECT_TEXTURE_UPLOADS")) { env["VICTORY_DIRECT_TEXTURE_UPLOADS"] = "1"; }
            if (fragmentedTextureReads && !env.ContainsKey("VICTORY_FRAGMENTED_TEXTURE_READS")) { env["VICTORY_FRAGMENTED_TEXTURE_READS"] = "1"; }
            if (packedUploadFills && !env.ContainsKey("VICTORY_PACKED_UPLOAD_FILLS")) { env["VICTORY_PACKED_UPLOAD_FILLS"] = "1"; }
            if (streamUploads && !env.ContainsKey("VICTORY_STREAM_UPLOADS")) { env["VICTORY_STREAM_UPLOADS"] = "1"; }
            if (reuseVramBlocks && !env.ContainsKey("VICTORY_TEXTURE_REUSE_FULL")) { env["VICTORY_TEXTURE_REUSE_FULL"] = "1"; }
            // Sets three variables unless already present. The third is only added for an Nvidia
            // card.
            if (victyx) {
                if (!env.ContainsKey("VICTORY_PLACED_ORDER")) { env["VICTORY_PLACED_ORDER"] = "1"; }
                if (!env.ContainsKey("VICTORY_PLACED_READS")) { env["VICTORY_PLACED_READS"] = "1"; }
                if (card.Nvidia && !env.ContainsKey("VICTORY_RAW_TWIN_OFF16")) { env["VICTORY_RAW_TWIN_OFF16"] = "3"; }
            }
            // Each audit switch appends its log targets to VICTORY_LOG, with "info" as the base
            // when none is set, so several switches combine. inputAudit alone with no VICTORY_LOG
            // gives
            // "info,victory_loader::action_keys::title_bindings=info,victory_hle::modules::gameinput=info".
            if (inputAudit) { env["VICTORY_INPUT_AUDIT"] = "1"; string audit; if (!env.TryGetValue("VICTORY_LOG", out audit)) { audit = "info"; } env["VICTORY_LOG"] = audit + ",victory_loader::action_keys::title_bindings=info,victory_hle::modules::gameinput=info"; }
            if (saveAudit) { env["VICTORY_SAVE_AUDIT"] = "1"; string audit; if (!env.TryGetValue("VICTORY_LOG", out audit)) { audit = "info"; } env["VICTORY_LOG"] = audit + ",victory_hle::modules::xgamesave=info"; }
            if (vehicleTrace) { env["VICTORY_VEHICLE_TRACE"] = "1"; string audit; if (!env.TryGetValue("VICTORY_LOG", out audit)) { audit = "info"; } env["VICTORY_LOG"] = audit + ",victory_hle::modules::gameinput=info,victory_hle::modules::lifecycle=info"; }
            // Set last, so it always names the folder of the exe chosen above.
            env["VICTORY_GAME_DIR"] = Path.GetDirectoryName(exe);
            string console = Settings.SeriesS(store) ? "series-s" : "series-x";

            // Reset before the handlers are attached, so a cancel from an earlier run cannot stop
            // this one.
            cancelled = false;
            loading = new LoadingForm();
            // Skip kills only the running tool, so Prepare carries on to the next step. Cancel
            // also marks the run cancelled and kills the game if it has already started.
            loading.Skipped += delegate { EndProcess(tool); };
            loading.Cancelled += delegate { cancelled = true; EndProcess(tool); EndProcess(game); };
            loading.Show();
            Hide();
            // A background thread, so it cannot keep the process alive after the application
            // exits.
            new Thread(delegate() { Prepare(exe, console, env, fetchD3d12); }) { IsBackground = true }.Start();
        }
        // From the work thread to the form thread: a form closed while the
        // thread was busy must not take the thread down with it.
        void Ui(Action a) {
            // BeginInvoke queues a and returns without waiting. When the handle does not exist, a
            // is dropped.
            try { if (IsHandleCreated) { BeginInvoke(a); } } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// The loading form may already be gone by the time this runs on the form thread, so it is
        /// checked there, not on the caller's thread.
        /// </summary>
        void Stage(string stage, string detail, int done, int total) {
            Ui(delegate { if (loading != null) { loading.ShowStage(stage, detail, done, total); } });
        }

        /// <summary>
        /// Runs on the background thread. Every way out, success, cancel, tool failure or
        /// exception, hands back to the form thread, either through BackToLauncher or through
        /// Start.
        /// </summary>
        void Prepare(string exe, string console, Dictionary<string, string> env, bool fetchD3d12) {
            try {
                Directory.CreateDirectory(Store.LogDir);
                if (fetchD3d12) {
                    Stage("Fetching Microsoft's Direct3D 12 runtime", "Windows 10 needs it: about 20 MB from nuget.org, once.", -1, 0);
                    int fetch = RunTool("get-d3d12", env, Path.Combine(Store.LogDir, "get-d3d12.log"), delegate(string line) { });
                    if (cancelled) { Ui(delegate { BackToLauncher("Cancelled."); }); return; }
                    if (fetch != 0 || D3d12Check.Missing(here)) { Ui(delegate { BackToLauncher("Microsoft's Direct3D 12 runtime could not be fetched (see get-d3d12.log under Logs)."); }); return; }
                }
                // A copy with case-insensitive keys, so VICTORY_HOST_WAVE only reaches the tool
                // runs and never the game run, which uses env.
                Dictionary<string, string> translateEnv = new Dictionary<string, string>(env, StringComparer.OrdinalIgnoreCase);
                if (!card.Amd) { translateEnv["VICTORY_HOST_WAVE"] = "32"; }
                FileInfo build = new FileInfo(Victory);
                List<string> switches = new List<string>();
                foreach (KeyValuePair<string, string> pair in translateEnv) {
                    if (Array.IndexOf(Settings.NotOfShaders, pair.Key.ToUpperInvariant()) < 0) { switches.Add(pair.Key + "=" + pair.Value); }
                }
                switches.Sort(StringComparer.Ordinal);
                // The token combines the runtime executable's size and write time, the game folder
                // and the sorted switches not listed in NotOfShaders. Sorting makes the order of
                // switches irrelevant, and a change to any part forces a new translation.
                string token = build.Length + " " + build.LastWriteTimeUtc.Ticks + " " + Path.GetDirectoryName(exe) + " " + string.Join(" ", switches.ToArray());
                string tokenFile = Path.Combine(Store.Dir, "prepared.txt");
                string prepared = File.Exists(tokenFile) ? File.ReadAllText(tokenFile) : "";
                string toolLog = Path.Combine(Store.LogDir, "prepare.log");
                // prepare.log is emptied once per Play. RunTool appends each stage to it.
                File.WriteAllText(toolLog, "");
                DateTime shaderStart = DateTime.Now;
                if (prepared != token) {
                    int priorTotal = 0;
                    int.TryParse(store.Get("shader_total", "0"), out priorTotal);
                    // Used as the progress total when no count from an earlier run is stored.
                    if (priorTotal == 0) { priorTotal = 25758; }
                    int last = 0;
                    Stage("Translating the title's shaders", "Once per version of the compatibility layer and set of switches: a few minutes.", -1, 0);
                    // Only lines starting with "N shaders in the cache" move the progress bar. All
                    // lines still go to the log through RunTool.
                    int exit = RunTool("shaders \"" + Path.GetDirectoryName(exe) + "\"", translateEnv, toolLog, delegate(string line) {
                        Match m = Regex.Match(line, @"^(\d+) shaders in the cache");
                        if (!m.Success) { return; }
                        last = int.Parse(m.Groups[1].Value);
                        Stage("Translating the title's shaders", string.Format("{0:N0} shaders done, {1:0} s. Once per version of the compatibility layer and set of switches.", last, (DateTime.Now - shaderStart).TotalSeconds), last, priorTotal);
                    });
                    if (cancelled) { Ui(delegate { BackToLauncher("Cancelled."); }); return; }
                    if (exit != 0) { Ui(delegate { BackToLauncher("The shaders could not be translated (see prepare.log under Logs). Is the game folder right?"); }); return; }
                    // The token is written only after a successful translation, so a failed or
                    // cancelled one runs again next time.
                    File.WriteAllText(tokenFile, token);
                    // The last count becomes the next run's total estimate. It is stored through
                    // Ui because the store is otherwise used on the form thread.
                    if (last > 0) { int saved = last; Ui(delegate { store.Set("shader_total", saved.ToString()); store.Save(); }); }
                }
                DateTime pipelineStart = DateTime.Now;
                Stage("Compiling pipelines", "Those earlier runs asked for. Seconds; much longer after an update of the compatibility layer or graphics driver.", -1, 0);
                int known = -1;
                Ui(delegate { if (loading != null) { loading.CanSkip(true); } });
                // The exit code is ignored, because Skip kills this step on purpose and the launch
                // continues either way.
                RunTool("warm --used", translateEnv, toolLog, delegate(string line) {
                    Match all = Regex.Match(line, @"^(\d+) pipelines known");
                    if (all.Success) { known = int.Parse(all.Groups[1].Value); }
                    Match progress = Regex.Match(line, @"^(\d+) of (\d+), ");
                    if (!progress.Success) { return; }
                    int done = int.Parse(progress.Groups[1].Value), wanted = int.Parse(progress.Groups[2].Value);
                    double elapsed = (DateTime.Now - pipelineStart).TotalSeconds;
                    // Straight-line estimate: 100 of 400 done after 30 s gives 30 × 300 / 100 = 90
                    // s. That is at or above 90 s, so it shows as "about 2 minutes left".
                    double remaining = done > 0 ? elapsed * (wanted - done) / done : 0;
                    string left = remaining >= 90 ? string.Format("about {0:0} minutes left", remaining / 60) : string.Format("about {0:0} s left", remaining);
                    // The longer explanation only appears once the estimate reaches 600 s or more.
                    string wait = remaining >= 600 ? " The graphics driver is compiling them anew (after an update, or the first time from this folder). Skip starts the game now; they are then compiled as scenes need them, with a slow picture at first." : "";
                    Stage("Compiling pipelines", string.Format("{0:N0} of {1:N0}, {2}.", done, wanted, left) + wait, done, wanted);
                });
                Ui(delegate { if (loading != null) { loading.CanSkip(false); } });
                if (cancelled) { Ui(delegate { BackToLauncher("Cancelled."); }); return; }
                // A --prepare run ends here: the loading form is closed and the application exits
                // without starting the title.
                if (prepareOnly) { Ui(delegate { if (loading != null) { loading.Close(); loading = null; } Application.Exit(); }); return; }
                // known stays −1 when no "pipelines known" line came, and then the normal message
                // is shown. Only an explicit 0 gives the first-run text.
                Stage("Starting the title", known == 0 ? "First run on this PC: every scene compiles its pipelines the first time it is shown. The first scene keeps the loading picture while they are made (up to two minutes); later ones can be slow and miss objects for about a minute. This is remembered; the next start compiles them here, ahead. F1 while playing: settings." : "The window appears in about half a minute. F1 while playing: settings, restart, quit.", -1, 0);
                Ui(delegate { Start(exe, console, env); });
            } catch (Exception e) {
                Ui(delegate { BackToLauncher("Could not prepare: " + e.Message); });
            }
        }
        /// <summary>
        /// Every inherited VICTORY_ variable is removed (ignoring case) before env is applied, so
        /// the child only sees this run's values. Output is redirected as UTF-8 and no console
        /// window is created.
        /// </summary>
        static ProcessStartInfo Info(string exe, string arguments, string folder, Dictionary<string, string> env) {
            ProcessStartInfo info = new ProcessStartInfo(exe, arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;
            info.WorkingDirectory = folder;
            List<string> scrub = new List<string>();
            foreach (DictionaryEntry entry in info.EnvironmentVariables) { if (entry.Key.ToString().StartsWith("VICTORY_", StringComparison.OrdinalIgnoreCase)) { scrub.Add(entry.Key.ToString()); } }
            foreach (string key in scrub) { info.EnvironmentVariables.Remove(key); }
            foreach (KeyValuePair<string, string> pair in env) { info.EnvironmentVariables[pair.Key] = pair.Value; }
            return info;
        }

        /// <summary>
        /// Both output streams go through one sink. Their events can arrive on different threads,
        /// so log writes share a lock. this.tool is set only after Start, so a Skip or Cancel
        /// during that gap has nothing to kill. The result is the tool's exit code.
        /// </summary>
        int RunTool(string arguments, Dictionary<string, string> env, string logFile, Action<string> line) {
            using (StreamWriter logger = new StreamWriter(logFile, true, new UTF8Encoding(false)))
            using (Process tool = new Process()) {
                logger.AutoFlush = true;
                tool.StartInfo = Info(Victory, arguments, here, env);
                object gate = new object();
                DataReceivedEventHandler sink = delegate(object sender, DataReceivedEventArgs e) {
                    if (e.Data == null) { return; }
                    lock (gate) { logger.WriteLine(e.Data); }
                    line(e.Data);
                };
                tool.OutputDataReceived += sink;
                tool.ErrorDataReceived += sink;
                lock (gate) { logger.WriteLine("> victory.exe " + arguments); }
                tool.Start();
                this.tool = tool;
                tool.BeginOutputReadLine();
                tool.BeginErrorReadLine();
                tool.WaitForExit();
                this.tool = null;
                return tool.ExitCode;
            }
        }

        static void EndProcess(Process p) {
            if (p == null) { return; }
            // Does nothing for null or a process that has already ended. After killing, it waits
            // up to 5 s. Exceptions are ignored, such as the process ending between the check and
            // Kill.
            try { if (p.HasExited) { return; } p.Kill(); p.WaitForExit(5000); } catch (Exception) { }
        }
        void Start(string exe, string console, Dictionary<string, string> env) {
            // Runs on the form thread after Prepare. A cancel that came while the handoff was
            // queued still ends the run here.
            if (cancelled) { BackToLauncher("Cancelled."); return; }
            try {
                string[] old = Directory.GetFiles(Store.LogDir, "ocean-drive-*.log");
                Array.Sort(old, StringComparer.Ordinal);
                // Log names contain a yyyyMMdd-HHmmss stamp, so ordinal order is time order. All
                // but the newest seven are deleted; with ten logs, indices 0 to 2 go. The new log
                // makes eight.
                for (int i = 0; i < old.Length - 7; i++) { try { File.Delete(old[i]); } catch (IOException) { } }
                try { File.Delete(Path.Combine(Settings.CaptureDir, "go")); } catch (IOException) { } catch (UnauthorizedAccessException) { } // no stale F2 from before
                logPath = Path.Combine(Store.LogDir, "ocean-drive-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                log = new StreamWriter(logPath, false, new UTF8Encoding(false));
                log.AutoFlush = true;
                List<string> chosen = new List<string>();
                // Every variable except the game folder goes into the header line, sorted so runs
                // can be compared.
                foreach (KeyValuePair<string, string> pair in env) { if (pair.Key == "VICTORY_GAME_DIR") { continue; } chosen.Add(pair.Key + "=" + pair.Value); }
                chosen.Sort(StringComparer.Ordinal);
                log.WriteLine("# launcher " + Application.ProductVersion + "; card: " + card.Name + string.Format(" {0:0.#} GB", card.Gb) + "; console=" + console + "; display=" + store.Get("display", "fullscreen") + "; switches: " + string.Join(" ", chosen.ToArray()));
                Process process = new Process();
                process.StartInfo = Info(Victory, "run \"" + exe + "\" --console " + console + " --execute", here, env);
                // Captured locally so the handler keeps locking and writing this writer.
                // BackToLauncher disposes it under the same lock, and output that arrives
                // afterwards hits the ObjectDisposedException catch.
                StreamWriter w = log;
                DataReceivedEventHandler output = delegate(object sender, DataReceivedEventArgs e) {
                    if (e.Data == null) { return; }
                    if (e.Data.StartsWith("victory-key ", StringComparison.Ordinal)) {
                        // The prefix "victory-key " is 12 characters, so the rest is the key name.
                        // It is handled on the form thread.
                        string key = e.Data.Substring(12).Trim();
                        Ui(delegate { GameKey(key); });
                    }
                    // The three numbers are pipelines done, pipelines wanted, and the count shown
                    // as ready. When done equals wanted, preparation is over and the loading form
                    // waits for the window.
                    Match prepared = Regex.Match(e.Data, @"^startup-pipelines (\d+) (\d+) (\d+)$");
                    if (prepared.Success) {
                        int done = int.Parse(prepared.Groups[1].Value), wanted = int.Parse(prepared.Groups[2].Value);
                        if (done == wanted) {
                            Stage("Starting the title", prepared.Groups[3].Value + " pipelines ready for this session. Waiting for the game window.", -1, 0);
                        } else {
                            Stage("Preparing pipelines for this session", done + " of " + wanted + "; " + prepared.Groups[3].Value + " ready. The game starts after preparation.", done, wanted);
                        }
                    }
                    lock (w) { try { w.WriteLine(e.Data); } catch (ObjectDisposedException) { } }
                };
                process.OutputDataReceived += output;
                process.ErrorDataReceived += output;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Assigned only after the process started. Watch and GameKey do nothing while it
                // is null.
                game = process;
                SetPriority();
                // Cleared so Watch looks for the new run's window, which closes the loading form
                // once it appears.
                window = IntPtr.Zero;
                watch.Start();
            } catch (Exception e) {
                BackToLauncher("The title could not be started: " + e.Message);
            }
        }
        /// <summary>
        /// Shared exit for every end of a run: it stops polling, closes the loading form and menu,
        /// releases the process and log, and shows the launcher with text.
        /// </summary>
        void BackToLauncher(string text) {
            watch.Stop();
            if (loading != null) { loading.Close(); loading = null; }
            if (menu != null) { menu.Close(); menu = null; }
            if (game != null) { try { game.Dispose(); } catch (Exception) { } game = null; }
            // Disposed under the same lock the output handler writes under, so a line is never
            // half-written while the writer closes.
            if (log != null) { lock (log) { log.Dispose(); } log = null; }
            window = IntPtr.Zero;
            status.Text = text;
            panel.Fill();
            Show();
            Activate();
        }

        string LastError() {
            try {
                // Waits for the process to finish so the log holds its last lines before it is
                // read.
                if (game != null) { game.WaitForExit(); }
                string text = "";
                // Opened with read, write and delete sharing, because the log writer may still
                // have the file open.
                using (FileStream stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream)) {
                    string line;
                    // The last line starting with "Error: " wins. With none, or on any failure,
                    // the message gets nothing added.
                    while ((line = reader.ReadLine()) != null) { if (line.StartsWith("Error: ", StringComparison.Ordinal)) { text = line.Substring(7); } }
                }
                return text.Length > 0 ? "\n\n" + text + "\n\n" : "";
            } catch (Exception) { return ""; }
        }
        void Watch() {
            if (game == null) { return; }
            // On exit during a quit, the launcher ends too. Otherwise the message depends on
            // whether a game window was ever seen.
            if (game.HasExited) {
                int code = 0; try { code = game.ExitCode; } catch (InvalidOperationException) { }
                if (quitting) { Application.Exit(); return; }
                BackToLauncher(window == IntPtr.Zero ? "The title ended before its window appeared (code " + code + ")." + LastError() + " The rest is at the end of the newest log (Logs)." : "The title ended (code " + code + "). Log: " + Path.GetFileName(logPath));
                return;
            }
            if (window == IntPtr.Zero) {
                // Process caches its information, so Refresh is needed for MainWindowHandle to be
                // looked up again on each tick.
                game.Refresh();
                IntPtr handle = game.MainWindowHandle;
                if (handle == IntPtr.Zero) { return; }
                window = handle;
                if (loading != null) { loading.Close(); loading = null; } // it stays while the game compiles its pipelines
            }
        }

        /// <summary>
        /// Ignored when no game runs. F1 toggles the menu. F2 only works in diagnostic mode, where
        /// it writes the "go" file and appends a timestamped note naming the current log.
        /// </summary>
        void GameKey(string key) {
            if (game == null) { return; }
            if (key == "F1") {
                if (menu != null && menu.Visible) { CloseMenu(); } else { OpenMenu(); }
            } else if (key == "F2" && Settings.Diag(store)) {
                try {
                    Directory.CreateDirectory(Settings.CaptureDir);
                    File.WriteAllText(Path.Combine(Settings.CaptureDir, "go"), "go");
                    File.AppendAllText(Path.Combine(Settings.CaptureDir, "notes.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " F2, log " + Path.GetFileName(logPath) + "\r\n");
                } catch (IOException) { }
            }
        }
        void SetPriority() {
            if (game == null) { return; }
            try {
                // "high" and "above" map to their classes, and any other value gives Normal. A
                // failure, such as the process having exited, is ignored.
                string choice = store.Get("priority", "normal");
                game.PriorityClass = choice == "high" ? ProcessPriorityClass.High : (choice == "above" ? ProcessPriorityClass.AboveNormal : ProcessPriorityClass.Normal);
            } catch (Exception) { }
        }
        void OpenMenu() {
            // The menu is created once per run and reused. Refill reloads its values each time it
            // opens, and BackToLauncher closes it and clears it.
            if (menu == null) {
                menu = new MenuForm(store, card);
                menu.Back += CloseMenu;
                // Only a priority change takes effect on the running game. Other changes are
                // stored for the next start.
                menu.Changed += delegate(Opt o) { if (o.Key == "priority") { SetPriority(); } };
                menu.Restart += delegate { RestartGame(); };
                // quitting is set before EndGame, so Watch ends the application when the game
                // exits, instead of showing the launcher.
                menu.Quit += delegate { quitting = true; EndGame(); };
            }
            menu.Refill();
            PlaceMenu();
            menu.Show();
            menu.Activate();
        }

        // Centred on the screen of the game's window, or on the primary screen
        // before that window appears.
        void PlaceMenu() {
            Rectangle area = window != IntPtr.Zero ? Screen.FromHandle(window).Bounds : Screen.PrimaryScreen.Bounds;
            // Centred using integer division on the chosen screen's bounds, so it also works on a
            // secondary monitor.
            menu.Location = new Point(area.Left + (area.Width - menu.Width) / 2, area.Top + (area.Height - menu.Height) / 2);
        }
        void CloseMenu() {
            if (menu != null) { menu.Hide(); }
            // Gives focus back to the game window once it is known.
            if (window != IntPtr.Zero) { Native.SetForegroundWindow(window); }
        }

        // Asks the title to close, and ends it when it does not.
        void EndGame() {
            // Gives the game 2.5 s to close after its main window is asked to close. Otherwise it
            // is killed, and then waited on for up to another 5 s. Errors are ignored.
            if (menu != null) { menu.Hide(); }
            Process target = game;
            if (target == null) { return; }
            try {
                if (!target.HasExited) {
                    target.CloseMainWindow();
                    if (!target.WaitForExit(2500)) { EndProcess(target); }
                    target.WaitForExit(5000);
                }
            } catch (Exception) { }
        }

        void RestartGame() {
            // BackToLauncher clears game and loading, which Play's guard requires, so the
            // following Play call starts a fresh run with the current settings.
            EndGame();
            BackToLauncher("");
            Play();
        }
    }
}
