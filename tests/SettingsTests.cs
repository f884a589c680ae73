/*
 * Checks how Settings.FindExecutable picks an exe from folders of empty files. Also checks how
 * Settings.Variables turns a Store's saved choices and a Card into VICTORY_ environment variables.
 * Env fills a store only from the pairs it is given, after the constructor has emptied the saved
 * data, so every case starts from defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace OceanDrive {
    public class SettingsTests {
        public SettingsTests() { Shared.Fresh(); }

        [Fact]
        public void FindExecutableTakesALoneExeOrTheOneStartingWithGame() {
            // A single exe is taken as is. Among several, the one starting with Game is chosen.
            // With no such exe, or with two (game1 and game2), the result is null.
            string lone = Shared.Folder("title.exe");
            Assert.Equal(Path.Combine(lone, "title.exe"), Settings.FindExecutable(lone));
            string several = Shared.Folder("launcher.exe", "GameApp.exe", "crash.exe");
            Assert.Equal(Path.Combine(several, "GameApp.exe"), Settings.FindExecutable(several));
            Assert.Null(Settings.FindExecutable(Shared.Folder("a.exe", "b.exe")));
            Assert.Null(Settings.FindExecutable(Shared.Folder("game1.exe", "game2.exe")));
            // The folder above: one level down is searched, not two.
            string above = Shared.Folder("sub/game.exe");
            Assert.Equal(Path.Combine(above, "sub", "game.exe"), Settings.FindExecutable(above));
            Assert.Null(Settings.FindExecutable(Shared.Folder("sub/deeper/game.exe")));
        }

        static Dictionary<string, string> Env(Card card, params string[] pairs) {
            Store store = Store.Load();
            // Pairs are read two at a time as key then value, so an odd count would index past the
            // end of the array.
            for (int i = 0; i < pairs.Length; i += 2) store.Set(pairs[i], pairs[i + 1]);
            return Settings.Variables(store, card);
        }

        [Fact]
        public void EnvironmentFollowsEachSetting() {
            Card rtx50 = new Card { Name = "NVIDIA GeForce RTX 5080", Gb = 16 };
            string sl = Shared.Folder("sl.interposer.dll");
            Dictionary<string, string> env = Env(rtx50, "resolution", "1440", "streamline_dir", sl, "dlss", "quality", "framegen", "4",
                "vram", "8", "textures", "ondemand", "water", "nopatches", "ambient", "1.3", "display", "borderless", "fps", "60",
                "profile", "3", "log", "warn");
            Assert.Equal("1", env["VICTORY_NATIVE_1440P"]);
            Assert.Equal("quality", env["VICTORY_DLSS_MODE"]);
            Assert.Equal(sl, env["VICTORY_STREAMLINE_DIR"]);
            Assert.Equal("4", env["VICTORY_FRAMEGEN_FRAMES"]);
            // A vram of 8 becomes 8192 MB (8 × 1024), and an fps of 60 becomes 16.667 ms per frame
            // (1000 / 60, shown to three places).
            Assert.Equal("8192", env["VICTORY_VRAM_BUDGET_MB"]);
            Assert.Equal("1", env["VICTORY_LEVELS_ON_DEMAND"]);
            Assert.Equal("02384a60fda6f2d0,731a39171b568298,5dc3b25986622949,6f225b641c5b0708", env["VICTORY_LEAVE_OUT"]);
            Assert.Equal("1.3", env["VICTORY_AMBIENT"]);
            Assert.Equal("borderless", env["VICTORY_DISPLAY"]);
            Assert.Equal("16.667", env["VICTORY_FRAME_INTERVAL_MS"]);
            // Profile 3 sets both the gamertag and a data folder named after it.
            Assert.Equal("Player 3", env["VICTORY_GAMERTAG"]);
            Assert.EndsWith("data-profile3", env["VICTORY_DATA_DIR"]);
            Assert.Equal("warn", env["VICTORY_LOG"]);
            Assert.Equal("1", env["VICTORY_THIN"]);
            // The controls and bindings files are written when missing.
            Assert.True(File.Exists(env["VICTORY_CONTROLS_FILE"]));
            Assert.True(File.Exists(env["VICTORY_ACTION_KEYS_FILE"]));
        }

        [Fact]
        public void DlssAndFrameGenerationNeedStreamlineAndTheRightCard() {
            Card rtx40 = new Card { Name = "NVIDIA GeForce RTX 4070", Gb = 12 };
            Assert.False(Env(rtx40, "dlss", "quality").ContainsKey("VICTORY_DLSS"));
            // On an RTX 40 card with Streamline, frame generation is turned on but the count of 4
            // is left out, whereas the RTX 5080 above got it.
            Dictionary<string, string> env = Env(rtx40, "streamline_dir", Shared.Folder("sl.interposer.dll"), "framegen", "4");
            Assert.Equal("1", env["VICTORY_FRAMEGEN"]);
            Assert.False(env.ContainsKey("VICTORY_FRAMEGEN_FRAMES"));
            Assert.False(Env(new Card { Name = "AMD Radeon RX 7800 XT", Gb = 16 }, "streamline_dir", Shared.Folder("sl.interposer.dll")).ContainsKey("VICTORY_DLSS"));
            env = Env(rtx40, "framegen", "fsr");
            Assert.Equal("1", env["VICTORY_FSR_FRAMEGEN"]);
            Assert.False(env.ContainsKey("VICTORY_FRAMEGEN"));
            env = Env(rtx40, "framegen", "lossless");
            Assert.Equal("windowed", env["VICTORY_DISPLAY"]);
            // Lossless frame generation forces a windowed display and a budget of 9728 MB on this
            // 12 GB (12288 MB) card.
            Assert.Equal("9728", env["VICTORY_VRAM_BUDGET_MB"]);
            // 1000 / 40 = 25, written with no decimals.
            Assert.Equal("25", Env(rtx40, "fps", "40")["VICTORY_FRAME_INTERVAL_MS"]);
        }

        [Fact]
        public void AdvancedLinesComeLastAndSkipCommentsAndLinesWithoutEquals() {
            // The lines are, in order: a lower-case key with spaces, a # comment, a line with no
            // '=', a line with an empty key, a key already prefixed with VICTORY_ that ends in \r,
            // and a value that holds '='.
            Dictionary<string, string> env = Env(new Card(), "extra", "dlss_mode = quality\n# thin = 0\nnothing here\n=1\nVICTORY_AMBIENT=2\r\nx=a=b");
            Assert.Equal("quality", env["VICTORY_DLSS_MODE"]);
            // The commented "thin = 0" is skipped, so THIN keeps its default of 1.
            Assert.Equal("1", env["VICTORY_THIN"]);
            // A key that already has the prefix is not prefixed again, and the trailing \r is
            // trimmed from its value.
            Assert.Equal("2", env["VICTORY_AMBIENT"]);
            // Only the first '=' splits the key from the value.
            Assert.Equal("a=b", env["VICTORY_X"]);
            Assert.False(env.ContainsKey("VICTORY_NOTHING HERE"));
        }
    }
}
