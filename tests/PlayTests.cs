/*
 * Runs the built OceanDrive.exe as its own process, with XDG_DATA_HOME pointing at a fresh
 * temporary folder. The tests then check what the launcher leaves under OceanDrive there:
 * prepare.log, prepared.txt, settings.json and timestamped logs. The --prepare runs are awaited
 * until exit. The --play run is instead polled through its newest log and must be ended by hand,
 * first the title and then the launcher. D3d12Check and MemoryCheck are called directly, the
 * former with a Windows build number written into the registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace OceanDrive {
    // The launcher run as a player starts it, with victory.exe's stand-in beside it and a data
    // folder of its own.
    public class PlayTests {
        readonly string data = Shared.Folder();
        string Dir { get { return Path.Combine(data, "OceanDrive"); } }

        Process Launcher(params string[] args) {
            // Each argument is wrapped in double quotes so that a folder path containing spaces
            // stays a single argument.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Shared.Here, "OceanDrive.exe"), string.Join(" ", args.Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.EnvironmentVariables["XDG_DATA_HOME"] = data;
            return Process.Start(info);
        }

        string Prepare(string game) {
            using (Process launcher = Launcher("--prepare", "--game", game)) Assert.True(launcher.WaitForExit(60000));
            return File.ReadAllText(Path.Combine(Dir, "logs", "prepare.log"));
        }

        void Set(string key, string value) {
            string file = Path.Combine(Dir, "settings.json");
            // Adds a pair by stripping the closing brace of settings.json and writing one back, so
            // the file must already be a flat object that holds at least one pair, such as the
            // game_exe that an earlier Prepare saved.
            File.WriteAllText(file, File.ReadAllText(file).TrimEnd('}') + ",\"" + key + "\":\"" + value + "\"}");
        }

        [Fact]
        public void PrepareTranslatesOnlyWhenTheShadersSwitchesChange() {
            string game = Shared.GameFolder(5);
            string log = Prepare(game);
            Assert.Contains("> victory.exe shaders \"" + game + "\"\n1 shaders in the cache", log);
            Assert.Contains("6 shaders in the cache\n> victory.exe warm --used\n0 pipelines known", log);
            Assert.Contains(game, File.ReadAllText(Path.Combine(Dir, "prepared.txt")));
            Assert.Equal(Path.Combine(game, "game.exe"), ReadGame());
            // A second run with nothing changed skips translation, and so does a change to the log
            // level alone; a change to the resolution brings it back.
            Assert.DoesNotContain("shaders", Prepare(game));
            Set("log", "warn");
            Assert.DoesNotContain("shaders", Prepare(game));
            Set("resolution", "1440");
            Assert.Contains("> victory.exe shaders", Prepare(game));
        }

        static string Newest(string logs) {
            // The seeded files carry 2020 in their names, so this returns the launcher's own log,
            // or null until that log has appeared.
            string newest = Directory.GetFiles(logs, "ocean-drive-*.log").FirstOrDefault(f => !f.Contains("ocean-drive-2020"));
            if (newest == null) return null;
            // FileShare.ReadWrite lets the log be read while the launcher still has it open for
            // writing.
            using (FileStream stream = new FileStream(newest, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
        }

        // The stand-in's "run" for this game, as the player's closing of the title.
        static void EndTitle(string game) {
            // Each numeric folder under /proc is a process id, and its cmdline separates arguments
            // with NUL characters, so the match uses \0; the empty catch skips processes that exit
            // or can't be read.
            foreach (string folder in Directory.GetDirectories("/proc")) {
                int pid;
                if (!int.TryParse(Path.GetFileName(folder), out pid)) continue;
                try {
                    string command = File.ReadAllText(Path.Combine(folder, "cmdline"));
                    if (command.Contains("victory.exe\0run\0" + game)) Process.GetProcessById(pid).Kill();
                } catch (Exception) { }
            }
        }

        [Fact]
        public void PlayRunsTheTitleWithTheSwitchesAndKeepsTheNewestLogs() {
            string game = Shared.GameFolder(2), logs = Path.Combine(Dir, "logs");
            Directory.CreateDirectory(logs);
            // Seeds nine empty logs, 20200100 through 20200108; with the launcher's new log that
            // makes ten, and the assertions below expect eight left, with 20200101 among those
            // removed.
            for (int i = 0; i < 9; i++) File.WriteAllText(Path.Combine(logs, "ocean-drive-2020010" + i + "-000000.log"), "");
            using (Process launcher = Launcher("--play", "--game", game, "--native-root-tables", "--input-audit")) {
                try {
                    string log = null;
                    // Polls for up to 60 seconds until a log mentions startup-pipelines, keeping
                    // the text it last read for the checks that follow.
                    Assert.True(Shared.Pump(() => (log = Newest(logs)) != null && log.Contains("startup-pipelines"), 60));
                    Assert.StartsWith("# launcher 1.0.0; card: ", log);
                    Assert.Contains("\nVICTORY_NATIVE_ROOT_TABLES=1\n", log);
                    Assert.Contains("\nVICTORY_INPUT_AUDIT=1\n", log);
                    Assert.Contains("\nVICTORY_GAME_DIR=" + game + "\n", log);
                    Assert.Equal(8, Directory.GetFiles(logs, "ocean-drive-*.log").Length);
                    Assert.False(File.Exists(Path.Combine(logs, "ocean-drive-20200101-000000.log")));
                } finally {
                    EndTitle(game);
                    launcher.Kill();
                }
            }
        }

        [Fact]
        public void Windows10WithoutD3d12CoreAsksForItAndGetD3d12PutsItThere() {
            string here = Shared.Folder();
            File.Copy(Path.Combine(Shared.Here, "victory.exe"), Path.Combine(here, "victory.exe"));
            const string version = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            try {
                // Build 22631 needs nothing. Build 19045 counts as missing until victory.exe
                // get-d3d12 has run in the same folder and exited with 0.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(version)) key.SetValue("CurrentBuildNumber", "22631");
                Assert.False(D3d12Check.Missing(here));
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(version)) key.SetValue("CurrentBuildNumber", "19045");
                Assert.True(D3d12Check.Missing(here));
                using (Process get = Process.Start(new ProcessStartInfo(Path.Combine(here, "victory.exe"), "get-d3d12") { UseShellExecute = false })) {
                    get.WaitForExit();
                    Assert.Equal(0, get.ExitCode);
                }
                Assert.False(D3d12Check.Missing(here));
            } finally { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft"); }
        }

        [Fact]
        public void MemoryIsUnknownAndUnwarnedWithoutGlobalMemoryStatusEx() {
            Assert.Equal(0, MemoryCheck.RamGb());
            Assert.Null(MemoryCheck.Warning());
        }

        string ReadGame() {
            // Reads settings.json as a flat string map; the indexer throws if game_exe was never
            // saved.
            return new System.Web.Script.Serialization.JavaScriptSerializer()
                .Deserialize<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(Path.Combine(Dir, "settings.json")))["game_exe"];
        }
    }
}
