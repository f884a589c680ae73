/*
 * Describes the launcher's settings and turns a settings store plus the detected card into the
 * environment variables the title is started with. Options builds the choices shown to the user,
 * and Variables reads the same stored value strings back. Variables starts from the Base list and
 * applies the settings in a fixed order, so a later step overrides an earlier one; the free-form
 * extra lines come last and can override anything. Calling Variables also writes the controls file
 * when it is missing. The helpers find the Streamline and cache folders, the diagnostics
 * executable and the game executable in a folder. NotOfShaders lists the variables that the
 * comment beside it says must not cause a new shader compile when they change.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OceanDrive
{
    internal static class Settings
    {
        /// <summary>
        /// The card changes only two things: the GPU text shown in the VRAM choice and which Frame
        /// Generation values are offered. The boolean argument is true only for "priority", whose
        /// help text says it changes at once.
        /// </summary>
        public static Opt[] Options(Card card)
        {
            // A card size of zero is treated as no card found. The format drops a trailing zero: a
            // 7.5 GB card gives "name, 7.5 GB", a 12.0 GB card gives "name, 12 GB", and 0 gives
            // "not found".
            string gpu = card.Gb > 0 ? string.Format("{0}, {1:0.#} GB", card.Name, card.Gb) : "not found";
            // In each option the value array and the label array are matched by index. Variables
            // compares the stored value strings ("1440", "ondemand", "nopatches", "fsr",
            // "lossless", "40", "60"...), so renaming a value here needs the same change there.
            return new[] {
                new Opt("resolution",     "Resolution",            false, "1080",        new[] { "1080", "1440", "4k" },
                    new[] { "1080p class: Series S profile (lightest)", "1440p: Series X profile (tested)", "4K: Series X profile" },
                    "The console profile the title is told it runs on, and its output size. Series S: the title's own low-resolution scene (1080p output), the lightest on the card's memory; for cards under 12 GB, with DLSS and Frame Generation as on Series X. 1440p on the Series X profile is the tested choice. 4K is the profile's stock output (scene 1440p unless DLSS sets it)."),
                new Opt("dlss",           "DLSS",                  false, "balanced",    new[] { "off", "dlaa", "quality", "balanced", "performance" },
                    new[] { "Off (the title's own upscaling)", "DLAA (scene at full size)", "Quality (scene at 67%)",
                            "Balanced (scene at 58%)", "Performance (scene at 50%)" },
                    "NVIDIA RTX cards, both profiles (on Series S it takes the place of the title's own upscaling to 1080p). Uses the bundled NVIDIA Streamline runtime, or a compatible folder selected above. A smaller scene is less work for the card; where the processor is the limit it changes nothing."),
                // 3x and 4x are offered on RTX 50 cards only
                new Opt("framegen",       "Frame Generation",      false, "1",
                    card.Rtx50 ? new[] { "0", "1", "3", "4", "fsr", "lossless" } : new[] { "0", "1", "fsr", "lossless" },
                    card.Rtx50
                        ? new[] { "Off", "2x (needs DLSS)", "3x (Multi Frame Generation, untested)", "4x (Multi Frame Generation, untested)", "AMD FSR 3, 2x", "Lossless Scaling (start it yourself)" }
                        : new[] { "Off", "On (RTX 40 or later, needs DLSS)", "AMD FSR 3, 2x", "Lossless Scaling (start it yourself)" },
                    "DLSS Frame Generation: frames between the title's are made by the card (smoother, not more responsive; best from 30 fps up). Needs DLSS on, hardware-accelerated GPU scheduling in Windows, and full screen (in a window it shows no extra frames). 3x and 4x (RTX 50 only) are DLSS Multi Frame Generation, not tested here. AMD FSR 3: frames between the title's made in the game from its depth and motion vectors, with the picture without the interface (any card; on the Series X profile it needs DLSS upscaling, and choosing it sets DLSS to Balanced). Needs AMD's FidelityFX files (amd_fidelityfx_loader_dx12.dll and amd_fidelityfx_framegeneration_dx12.dll from AMD's FidelityFX SDK, MIT licence) in a fidelityfx folder beside victory.exe. On the development PC: about 27 rendered and 54 shown a second, smoother, but with artefacts where frames differ most at this base rate (rain, hard edges such as binocular and letterbox borders, thin details); with DLSS Quality the whole PC froze after a few minutes of busy play, with Balanced not in 14 minutes. Lossless Scaling: the game is set up for the Lossless Scaling app's frame generation, which you start yourself (LSFG, X2 or Adaptive, then Scale and click the game): borderless full screen, DLSS Frame Generation off, frames shown at the next refresh. It sees the finished picture, so the interface and small bright details can smear, and it shares the card with the game: on the development PC busy scenes fell to 15 rendered and 30 shown a second. This choice sets the game up as in the one session that did not freeze there (a window, DLSS Balanced, 2.5 GB of the card left to the app, our helper threads at normal priority); with DLSS Quality and full screen two sessions froze the whole PC. Experimental: reports of the title stopping at its first loading with DLSS on: with the 60 fps frame rate (RTX 4090, RTX 5070 Ti), and with 30 fps on a PC whose memory for programs (RAM and page file) was nearly used up (RTX 5070, issue #9)."),
                new Opt("display",      "Display",          false, "fullscreen", new[] { "fullscreen", "borderless", "windowed" },
                    new[] { "Fullscreen (borderless, fills the monitor)", "Borderless window", "Window with a title bar (shows fps)" },
                    "How the game's window is shown (the game sets it when it starts). Exclusive fullscreen is not available."),
                new Opt("vram",           "VRAM limit",            false, "auto",        new[] { "auto", "6", "8", "10", "12", "16", "20", "24" },
                    new[] { "Auto (what Windows gives; card: " + gpu + ")", "6 GB", "8 GB", "10 GB", "12 GB", "16 GB", "20 GB", "24 GB" },
                    "The most of the card's memory the layer plans with. Auto: the budget Windows reports. A lower limit leaves memory to other programs and keeps a small card from overflowing into the PC's memory (which is slow). The tested setup uses 11.6 GB at 1440p; under 12 GB choose the Series S profile."),
                new Opt("textures",       "Texture loading",       false, "auto",        new[] { "auto", "sharp", "ondemand" },
                    new[] { "Auto (all detail)", "All detail loaded (sharp)", "Detail on demand (less VRAM, blurry or missing textures)" },
                    "All detail loaded: every texture level is put on the card. On demand: levels are loaded as they are needed; less memory, but on a full card textures stay blurry or missing (Series S test at 6 GB, 2026-11-28). Auto: all detail on every card."),
                new Opt("water",          "Water",                 false, "light",       new[] { "light", "nopatches" },
                    new[] { "With its light (dark patches can show)", "No dark patches (darker water, faster)" },
                    "The water's see-through light is made tile by tile by two of the game's programs whose translation for NVIDIA cards leaves some tiles black: dark patches around boats, people and floating objects. Leaving them out removes every patch and about 15 ms of the card's work a frame in water scenes, and the water looks darker and bluer (no teal glow). A real fix of the translation would bring the light back without the patches."),
                new Opt("ambient",        "Dark areas",            false, "0.8",        new[] { "0.6", "0.8", "1.0", "1.3", "1.6" },
                    new[] { "Darker (0.6)", "As tested (0.8)", "Brighter (1.0)", "Bright (1.3)", "Brightest (1.6)" },
                    "Ray tracing is off: an estimate stands in for the light that reaches rooms and shadows indirectly. This is the share of that estimate that is used; a higher value lifts dark rooms and shadows."),
                new Opt("fps",            "Frame rate",            false, "title",       new[] { "title", "40", "60" },
                    new[] { "30 fps (the title's own)", "40 fps (experimental)", "60 fps (up to 60; uneven in busy scenes)" },
                    "The rate the title is told to run at (its own setting is 30; its frame time, its limiter and its simulation step follow, so the game is not faster, only smoother). The layer needs about 26 ms a frame in gameplay on the tested PC, so 40 is near what it reaches and 60 is not reached yet; frames then come as fast as they are made. Frame Generation doubles what is shown. Experimental: with 60 fps and DLSS two runs stopped where the world first loads (\"Failed to allocate upload buffer\", issue #9); at 30 fps one PC did too, with its memory for programs (RAM and page file) nearly used up."),
                new Opt("profile",        "Profile",               false, "1",           new[] { "1", "2", "3", "4" },
                    new[] { "Profile 1 (the saves so far)", "Profile 2", "Profile 3", "Profile 4" },
                    "Separate players on one PC: each profile has its own saves and game settings (a data folder of its own under %LOCALAPPDATA%\\victory), and its own name in the game (Player, Player 2, ...). Profile 1 is the folder every earlier version used."),
                new Opt("priority",       "Process priority",      true,  "normal",      new[] { "normal", "above", "high" },
                    new[] { "Normal", "Above normal", "High" },
                    "The priority Windows gives the game's process. Changes at once. Higher can steady frame times when other programs are busy."),
                new Opt("build",          "Layer build",           false, "release",     new[] { "release", "diag" },
                    new[] { "Release", "Diagnostics (slower; F2 saves the frame)" },
                    "Diagnostics: for finding faults. Needs victory-diag.exe beside the launcher (built from the source with the diagnostics feature; not in the release). While playing, F2 saves the frame being drawn, with everything needed to look at it later, under %LOCALAPPDATA%\\OceanDrive\\captures (several GB each)."),
                new Opt("log",            "Log",                   false, "full",        new[] { "full", "warn" },
                    new[] { "Full (for bug reports)", "Warnings only" },
                    "What a run writes to its log file (about 50 MB an hour when full; the last 8 logs are kept)."),
            };
        }

        // the resolution class decides the console profile the title is told it runs on: the Series S profile
        // scales to 1080 on output, or the Series X profile for larger outputs
        public static bool SeriesS(Store s) { return s.Get("resolution", "1080") == "1080"; }

        // the diagnostics build's layer is a second copy beside the launcher
        public static bool DiagThere()
        {
            // Looks only in the launcher's own folder, not in subfolders or on the path.
            return File.Exists(Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "victory-diag.exe"));
        }
        /// <summary>
        /// The setting alone is not enough: if "diag" is chosen but the file is absent, this is
        /// false and Variables sets no recording folder.
        /// </summary>
        public static bool Diag(Store s) { return s.Get("build", "release") == "diag" && DiagThere(); }

        // the NVIDIA Streamline folder if one is present (selected in settings, else beside the launcher)
        public static string StreamlineDir(Store s)
        {
            // A folder chosen in the settings is used only if it actually contains
            // sl.interposer.dll; otherwise it is silently passed over.
            string chosen = s.Get("streamline_dir", "");
            if (chosen.Length > 0 && File.Exists(Path.Combine(chosen, "sl.interposer.dll"))) return chosen;
            // The fallback is streamline\bin\x64 under the launcher's folder, accepted under the
            // same sl.interposer.dll test.
            string beside = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath),
                "streamline", "bin", "x64");
            // An empty string means no Streamline was found. Callers test Length rather than null.
            return File.Exists(Path.Combine(beside, "sl.interposer.dll")) ? beside : "";
        }

        // the cache folder selected in settings, if it exists
        public static string CacheDir(Store s)
        {
            string chosen = s.Get("cache_dir", "");
            // Returns an empty string both when nothing is chosen and when the chosen folder no
            // longer exists, so a stale path is never passed on.
            return chosen.Length > 0 && Directory.Exists(chosen) ? chosen : "";
        }

        // DLSS needs streamline and an RTX card (when the card is known)
        public static bool DlssUsable(Store s, Card card) { return StreamlineDir(s).Length > 0 && (card.Nvidia || card.Gb == 0); }

        // the variables this settings set puts in the title's environment
        public static Dictionary<string, string> Variables(Store s, Card card)
        {
            // The keys are case-insensitive, so an extra line written in lower case still replaces
            // the matching entry rather than adding a second one.
            var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each Base entry is split at its first '=', so a value may itself contain '='. An
            // entry with no '=' would make Substring throw, so every entry must contain one.
            foreach (string b in Base) { int e = b.IndexOf('='); env[b.Substring(0, e)] = b.Substring(e + 1); }
            string resolution = s.Get("resolution", "1080");
            // Only 1440 adds a variable here. The 1080 and 4k choices add nothing in this method.
            if (resolution == "1440") env["VICTORY_NATIVE_1440P"] = "1";
            string dlss = s.Get("dlss", "balanced");
            // DLSS and DLSS Frame Generation are set only together. A Frame Generation choice of
            // 1, 3 or 4 with DLSS off or unusable adds nothing.
            if (dlss != "off" && DlssUsable(s, card))
            {
                env["VICTORY_DLSS"] = "1";
                env["VICTORY_DLSS_MODE"] = dlss;
                env["VICTORY_STREAMLINE_DIR"] = StreamlineDir(s);
                // "1" is the default here, so when the setting was never stored DLSS Frame
                // Generation is on whenever DLSS is.
                string fg = s.Get("framegen", "1");
                if (fg == "1" || fg == "3" || fg == "4")
                {
                    env["VICTORY_FRAMEGEN"] = "1";
                    // The frame count is sent only for 3 or 4 on an RTX 50 card. A stored "3" on
                    // another card (for example after a card change) ends up as plain 2x.
                    if (fg != "1" && card.Rtx50) env["VICTORY_FRAMEGEN_FRAMES"] = fg;
                }
            }
            // "auto" does not parse, so no budget is set and the layer keeps the one Windows
            // reports. The unit is MB taken as GB times 1024: "12" gives 12288.
            double mb; if (double.TryParse(s.Get("vram", "auto"), out mb)) env["VICTORY_VRAM_BUDGET_MB"] = ((int)(mb * 1024)).ToString();
            string tex = s.Get("textures", "auto");
            // Base already sets this variable to 0, so "auto" and "sharp" both keep detail loaded;
            // only "ondemand" changes it.
            if (tex == "ondemand") env["VICTORY_LEVELS_ON_DEMAND"] = "1";
            // The stored value replaces Base's 0.8 unchanged, so any text stored under "ambient"
            // reaches the title as it is.
            env["VICTORY_AMBIENT"] = s.Get("ambient", "0.8");
            // This can still be replaced by the Lossless Scaling step below, which comes later on
            // purpose.
            env["VICTORY_DISPLAY"] = s.Get("display", "fullscreen");
            // The two identifiers are added after the ones Base already lists, separated by a
            // comma. This relies on Base holding VICTORY_LEAVE_OUT; without that entry the lookup
            // would throw.
            if (s.Get("water", "light") == "nopatches") env["VICTORY_LEAVE_OUT"] = env["VICTORY_LEAVE_OUT"] + ",5dc3b25986622949,6f225b641c5b0708";
            // The default here is "0", unlike the "1" used above, but neither default equals "fsr"
            // or "lossless", so an unset value behaves the same in both places. FSR is set
            // whatever the card and whatever the DLSS check gave.
            if (s.Get("framegen", "0") == "fsr")
            {
                env["VICTORY_FSR_FRAMEGEN"] = "1";
                env["VICTORY_FG_RECT"] = "auto";
                env["VICTORY_FG_BARS_CLEAR"] = "1";
            }
            // Lossless Scaling: a window, no tearing, helpers at normal priority and 2.5 GB of the card left to the app
            if (s.Get("framegen", "0") == "lossless")
            {
                // This forces a window whatever the Display setting chose, because it runs after
                // the display was set.
                env["VICTORY_DISPLAY"] = "windowed";
                env["VICTORY_TEARING"] = "0";
                // Overrides Base's VICTORY_HELPER_PRIORITY=1.
                env["VICTORY_HELPER_PRIORITY"] = "0";
                // An explicit VRAM limit wins. Otherwise, on a card over 4 GB, 2.5 GB is left
                // free: for 12 GB that is (12 - 2.5) * 1024 = 9728 MB. Cards of 4 GB or less, or
                // an unknown card (0), get no budget.
                if (!env.ContainsKey("VICTORY_VRAM_BUDGET_MB") && card.Gb > 4)
                    env["VICTORY_VRAM_BUDGET_MB"] = ((int)((card.Gb - 2.5) * 1024)).ToString();
            }
            // In-game controls; the controls file is saved once if missing
            env["VICTORY_LAUNCHER_KEYS"] = "1";
            // Variables therefore has a side effect: on the first run it writes a default controls
            // file before passing on its path.
            if (!File.Exists(ControlSet.FilePath)) new ControlSet().Save();
            env["VICTORY_CONTROLS_FILE"] = ControlSet.FilePath;
            env["VICTORY_PC_CONTROLS"] = "1";
            // Called before the path is handed to the title, so the path is given only after this
            // step.
            ActionBindings.EnsureFile();
            env["VICTORY_ACTION_KEYS_FILE"] = ActionBindings.FilePath;
            env["VICTORY_TITLE_BINDINGS"] = "1";
            env["VICTORY_KEY_PROMPTS"] = "1";
            // Only a folder that exists at launch time is passed on.
            if (CacheDir(s).Length > 0) env["VICTORY_CACHE_DIR"] = CacheDir(s);
            string fr = s.Get("fps", "title");
            // The interval is 1000 ms divided by the rate: 40 fps gives 25 and 60 fps gives
            // 16.667. "title" sets nothing, and the title keeps its own rate.
            if (fr == "40") env["VICTORY_FRAME_INTERVAL_MS"] = "25";
            else if (fr == "60") env["VICTORY_FRAME_INTERVAL_MS"] = "16.667";
            // A profile other than 1: its own data folder and its own name in the game
            string profile = s.Get("profile", "1");
            // Profile 1 and any unexpected value set nothing, so the title uses its default data
            // folder and name. Profile 3 gives %LOCALAPPDATA%\victory\data-profile3 and the name
            // "Player 3".
            if (profile == "2" || profile == "3" || profile == "4")
            {
                env["VICTORY_DATA_DIR"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "victory", "data-profile" + profile);
                env["VICTORY_GAMERTAG"] = "Player " + profile;
            }
            // "full" adds nothing; only "warn" is sent.
            if (s.Get("log", "full") == "warn") env["VICTORY_LOG"] = "warn";
            // Recording is turned on only when Diag confirms both the setting and
            // victory-diag.exe. Frames are saved under CaptureDir.
            if (Diag(s)) env["VICTORY_RECORD"] = CaptureDir;
            // "name=value" lines of the extra setting
            string extra = s.Get("extra", "");
            // Runs last, so these lines override Base, every setting above and the Lossless
            // Scaling changes. Splitting on '\n' and trimming also removes a trailing '\r' from
            // Windows line ends.
            foreach (string line in extra.Split('\n'))
            {
                string t = line.Trim();
                int e = t.IndexOf('=');
                // Lines with no '=', lines starting with '=' (e is 0) and comment lines starting
                // with '#' are skipped. An empty value such as "X=" is still set.
                if (e <= 0 || t.StartsWith("#")) continue;
                string n = t.Substring(0, e).Trim();
                // The prefix is added when missing and the name is upper-cased: "dlss_mode =
                // quality" becomes VICTORY_DLSS_MODE=quality, and "victory_log=warn" becomes
                // VICTORY_LOG=warn.
                if (!n.StartsWith("VICTORY_", StringComparison.OrdinalIgnoreCase)) n = "VICTORY_" + n;
                env[n.ToUpperInvariant()] = t.Substring(e + 1).Trim();
            }
            return env;
        }

        // The single game executable of a folder or of one of its subfolders; where a folder has several,
        // the one executable whose name begins with "game" is taken.
        public static string FindExecutable(string folder)
        {
            // The folder itself is searched first, then its direct subfolders only, one level
            // deep. The first subfolder that GetDirectories returns with a match wins.
            try
            {
                string one = OneExecutable(folder);
                if (one != null) return one;
                foreach (string d in Directory.GetDirectories(folder))
                {
                    one = OneExecutable(d);
                    if (one != null) return one;
                }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            return null;
        }

        /// <summary>
        /// Returns an executable only when the choice is unambiguous within this one folder; null
        /// is returned otherwise.
        /// </summary>
        private static string OneExecutable(string folder)
        {
            string[] all;
            // A folder that cannot be listed counts as having no executable, so the subfolder loop
            // in FindExecutable moves on to the next folder.
            try { all = Directory.GetFiles(folder, "*.exe"); } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
            // One .exe is taken whatever its name.
            if (all.Length == 1) return all[0];
            string game = null;
            int count = 0;
            foreach (string e in all)
                if (Path.GetFileName(e).StartsWith("game", StringComparison.OrdinalIgnoreCase)) { game = e; count++; }
            // With several executables, exactly one must start with "game", ignoring case. For
            // example, game.exe and setup.exe give game.exe, while game.exe and gamesetup.exe give
            // null. No executables at all also gives null.
            return count == 1 ? game : null;
        }

        // the variables every run starts from; the settings override some of them
        private static readonly string[] Base = new[] {
            "VICTORY_THIN=1", "VICTORY_JOIN_PARTS=8", "VICTORY_RELAY=2", "VICTORY_RELAY_COPY=1", "VICTORY_WIDE_BACK=1",
            "VICTORY_CARD_REHASH_RUNS=1", "VICTORY_JOIN_COPIES=1", "VICTORY_CARD_STEPS=2", "VICTORY_CARD_AWAKE=1", "VICTORY_NATIVE_SEND_SCATTER=1",
            "VICTORY_CARD_BUFFERS_MIN_KB=64", "VICTORY_INDIRECT_WINDOW=1", "VICTORY_INDIRECT_BATCH=2", "VICTORY_UPLOAD_AHEAD=1", "VICTORY_SHOW_AFTER=1",
            "VICTORY_MAP_THREADS=1", "VICTORY_WC_NO_BACK=1",
            "VICTORY_WC_NO_BACK_MIN_KB=1024", "VICTORY_SOFT_VIEWS=copies", "VICTORY_TEXTURE_POOL=1", "VICTORY_RIPE_BLOCKS=0",
            "VICTORY_TEXTURE_NO_WAIT=1", "VICTORY_TEXTURE_CATCHUP=0", "VICTORY_TEXTURE_STAGE_MS=16", "VICTORY_LEVELS_ON_DEMAND=0", "VICTORY_PRELUDE_UPLOADS=1",
            "VICTORY_SHOW_NEW_LATER=1", "VICTORY_POOL_SMALL=0", "VICTORY_TABLED_REREAD=1", "VICTORY_QUEUE_HOST_TEXTURES=0",
            "VICTORY_TEXSPK_PASS_MS=8", "VICTORY_PASSES_HOT=1", "VICTORY_SUBMIT_SPLIT=1",
            "VICTORY_ASK_FIRST=1", "VICTORY_OFF_LINE=1", "VICTORY_FAULT_UNLOCKED=1", "VICTORY_STORE_BESIDE=1", "VICTORY_GUARD_HOT=50",
            "VICTORY_HEAP_SYNC_FIRST=1", "VICTORY_SYNC_IN_PLACE=1", "VICTORY_SPANS_QUICK=1", "VICTORY_SYNC_FINE=1", "VICTORY_HEAP_SYNC_AT_SUBMIT=1",
            "VICTORY_HELPER_PRIORITY=1",
            "VICTORY_AMBIENT=0.8", "VICTORY_AMBIENT_AIR=1.5", "VICTORY_AMBIENT_SPECULAR=0",
            "VICTORY_EARLY_DEPTH=1",
            "VICTORY_LEAVE_OUT=02384a60fda6f2d0,731a39171b568298",
            "VICTORY_PIPELINE_BOOK=1"
        };

        // Variables the layer reads that no shader compile depends on: changing them must not compile again.
        public static readonly string[] NotOfShaders = new[] {
            "VICTORY_DLSS", "VICTORY_DLSS_MODE", "VICTORY_FRAMEGEN", "VICTORY_STREAMLINE_DIR",
            "VICTORY_VRAM_BUDGET_MB", "VICTORY_FRAME_INTERVAL_MS", "VICTORY_RECORD", "VICTORY_LOG", "VICTORY_GAME_DIR",
            "VICTORY_LEVELS_ON_DEMAND", "VICTORY_RIPE_BLOCKS",
            "VICTORY_AMBIENT", "VICTORY_AMBIENT_AIR", "VICTORY_AMBIENT_SPECULAR", "VICTORY_DISPLAY", "VICTORY_LAUNCHER_KEYS", "VICTORY_CONTROLS_FILE", "VICTORY_PC_CONTROLS", "VICTORY_ACTION_KEYS_FILE", "VICTORY_TITLE_BINDINGS",
            "VICTORY_PLACED_ORDER", "VICTORY_FRAMEGEN_FRAMES", "VICTORY_DATA_DIR", "VICTORY_GAMERTAG",
            "VICTORY_TABLE_CONSTANT_REUSE", "VICTORY_NATIVE_ROOT_TABLES", "VICTORY_NATIVE_COMPUTE_TABLES", "VICTORY_NATIVE_INDIRECT_DRAWS", "VICTORY_NATIVE_SEND_SCATTER",
            "VICTORY_PREPARE_SINGLE_INDIRECT", "VICTORY_INDIRECT_BUFFER_HINT", "VICTORY_BATCH_RESOURCE_RETIRE", "VICTORY_RECLAIM_IDLE_BUFFERS", "VICTORY_STAGE_FENCE_REUSE",
            "VICTORY_WINDOWS_BAR_MB", "VICTORY_RECHECK_ALIASED_TEXTURES", "VICTORY_NATIVE_SINGLE_GRAPHICS", "VICTORY_DIRECT_RENDERING", "VICTORY_COMPILED_REFRESH",
            "VICTORY_DISJOINT_REFRESH_FRONT", "VICTORY_JOURNAL_BATCHES", "VICTORY_COMPILED_DETILE", "VICTORY_DIRECT_TEXTURE_UPLOADS", "VICTORY_FRAGMENTED_TEXTURE_READS",
            "VICTORY_PACKED_UPLOAD_FILLS", "VICTORY_STREAM_UPLOADS", "VICTORY_STREAM_TIMING", "VICTORY_TEXTURE_REUSE_FULL", "VICTORY_TEARING",
            "VICTORY_FSR_FRAMEGEN", "VICTORY_LEAVE_OUT", "VICTORY_HELPER_PRIORITY", "VICTORY_FG_RECT", "VICTORY_FG_BARS_CLEAR"
        };
        /// <summary>
        /// Static fields are initialised in the order they appear, and this one depends on
        /// Store.Dir. Diag runs write their frames here.
        /// </summary>
        public static readonly string CaptureDir = Path.Combine(Store.Dir, "captures");
        /// <summary>
        /// Sits under %LOCALAPPDATA%\victory, beside the data-profileN folders that Variables
        /// builds for profiles 2 to 4.
        /// </summary>
        public static readonly string DefaultCacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "victory", "cache");
    }
}
