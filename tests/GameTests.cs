using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace OceanDrive {
    // The launcher window in this process, with victory.exe's stand-in beside it as in a release.
    public class GameTests {
        public GameTests() { Shared.Fresh(); }

        static MainForm Launcher(string game, string cache) {
            Store store = Store.Load();
            store.Set("game_exe", Path.Combine(game, "game.exe"));
            // Automatic updates are switched off before the form is built.
            store.Set("auto_updates", "0");
            store.Set("cache_dir", cache);
            store.Save();
            MainForm form = new MainForm(new string[0]);
            // The private here field points at the test output folder, where the launcher looks
            // for victory.exe.
            typeof(MainForm).GetField("here", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, Shared.Here);
            form.Show();
            return form;
        }

        static string Cache(int pipelines) {
            string cache = Shared.Folder();
            // pipelines.txt holds the pipeline count. 100 gives the "of 100" progress and the "100
            // pipelines known" line below.
            File.WriteAllText(Path.Combine(cache, "pipelines.txt"), pipelines.ToString());
            return cache;
        }

        [Fact]
        public void F1OpensTheMenuOverTheTitleAndTheLauncherComesBackWhenItEnds() {
            using (MainForm form = Launcher(Shared.GameFolder(2), Cache(0))) {
                Shared.Call(form, "Play");
                Assert.False(form.Visible);
                // Play hides the launcher at once, but the game process is set later, so messages
                // are pumped until it exists.
                Assert.True(Shared.Pump(() => Shared.Get<Process>(form, "game") != null, 60));
                Shared.Call(form, "GameKey", "F1");
                MenuForm menu = Shared.Get<MenuForm>(form, "menu");
                Assert.True(menu.Visible);
                Shared.Call(form, "GameKey", "F1");
                Assert.False(menu.Visible);
                Shared.Get<Process>(form, "game").Kill();
                Label status = Shared.Get<Label>(form, "status");
                // A title killed before its window appears is reported with its exit code, and the
                // launcher is shown again.
                Assert.True(Shared.Pump(() => status.Text.StartsWith("The title ended before its window appeared (code "), 30));
                Assert.True(form.Visible);
            }
        }

        [Fact]
        public void CancelGoesBackAndSkipEndsOnlyTheWarming() {
            string game = Shared.GameFolder(200), cache = Cache(100);
            using (MainForm form = Launcher(game, cache)) {
                Label status = Shared.Get<Label>(form, "status");
                Shared.Call(form, "Play");
                LoadingForm loading = Shared.Get<LoadingForm>(form, "loading");
                Assert.True(Shared.Pump(() => Shared.Get<Process>(form, "tool") != null, 30));
                loading.Controls.OfType<Button>().First(b => b.Text == "Cancel").PerformClick();
                Assert.True(Shared.Pump(() => status.Text == "Cancelled.", 30));
                // Cancel leaves no prepared.txt, so the next Play prepares again.
                Assert.False(File.Exists(Path.Combine(Store.Dir, "prepared.txt")));
                Shared.Call(form, "Play");
                loading = Shared.Get<LoadingForm>(form, "loading");
                Button skip = loading.Controls.OfType<Button>().First(b => b.Text.StartsWith("Skip"));
                // Skip shows before the warm step prints; it is pressed once the step reports progress.
                Label detail = Shared.Get<Label>(loading, "detail");
                Assert.True(Shared.Pump(() => skip.Visible && detail.Text.Contains(" of 100, "), 60));
                skip.PerformClick();
                Assert.True(Shared.Pump(() => Shared.Get<Process>(form, "game") != null, 30));
                Assert.Contains("100 pipelines known", File.ReadAllText(Path.Combine(Store.LogDir, "prepare.log")));
                // Skip stops the warm step before "100 of 100", yet the game still starts.
                Assert.DoesNotContain("100 of 100, ", File.ReadAllText(Path.Combine(Store.LogDir, "prepare.log")));
                Shared.Get<Process>(form, "game").Kill();
                // The launcher reappears only after the game exits.
                Assert.True(Shared.Pump(() => form.Visible, 30));
            }
        }
    }
}
