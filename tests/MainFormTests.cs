using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace OceanDrive {
    public class MainFormTests {
        public MainFormTests() { Shared.Fresh(); }

        [Fact]
        public void StartsWithItsFourPages() {
            using (MainForm form = new MainForm(new string[0])) {
                List<Panel> pages = Shared.Get<List<Panel>>(form, "pages");
                List<Button> navigation = Shared.Get<List<Button>>(form, "navigation");
                Assert.Equal(4, pages.Count);
                // Navigation buttons and pages match one to one, in this order.
                Assert.Equal(new[] { "Play", "Graphics & system", "Files", "Updates" }, navigation.ConvertAll(b => b.Text));
            }
        }

        [Fact]
        public void GameSwitchStoresTheExecutableAndConnectsTheFolder() {
            string folder = Shared.GameFolder(1);
            using (MainForm form = new MainForm(new[] { "--game", folder })) {
                Assert.Equal(Path.Combine(folder, "game.exe"), Store.Load().Get("game_exe", ""));
                Assert.Equal("Game folder connected", Shared.Get<Label>(form, "libraryState").Text);
                Assert.Equal(folder, Shared.Get<Label>(form, "libraryPath").Text);
            }
        }

        [Fact]
        public void AdvancedSwitchesAreSavedWhenPlayIsPressed() {
            using (MainForm form = new MainForm(new string[0])) {
                Shared.Get<TextBox>(form, "extraBox").Text = "dlss_mode = quality\r\n# note";
                Shared.Call(form, "Play");
                // Windows line ends typed in the box are saved as \n alone.
                Assert.Equal("dlss_mode = quality\n# note", Store.Load().Get("extra", ""));
                // Without victory.exe beside the launcher, nothing is started.
                Assert.Equal("victory.exe is not beside this launcher.", Shared.Get<Label>(form, "status").Text);
            }
        }

        [Fact]
        public void StreamlineIsFoundUpToThreeFoldersDownOutsideDevelopmentBuilds() {
            // The interposer under bin/development has to be ignored. Only the copy in bin/x64
            // counts.
            string root = Shared.Folder("bin/development/sl.interposer.dll"), x64 = Path.Combine(root, "bin", "x64");
            Assert.Null(Shared.Call(typeof(MainForm), "InterposerFolder", root, 3));
            Directory.CreateDirectory(x64);
            File.WriteAllText(Path.Combine(x64, "sl.interposer.dll"), "");
            // bin/x64 is two levels below root, so a depth of 3 finds it and a depth of 1 does
            // not.
            Assert.Equal(x64, Shared.Call(typeof(MainForm), "InterposerFolder", root, 3));
            Assert.Null(Shared.Call(typeof(MainForm), "InterposerFolder", root, 1));
        }

        [Fact]
        public void ShortcutIsRefusedWithoutCom() {
            // Without COM the shortcut is refused with false instead of an exception.
            using (MainForm form = new MainForm(new string[0])) Assert.False((bool)Shared.Call(form, "MakeShortcut"));
        }

        [Fact]
        public void CreditsOpenOneWindowWithTheEmbeddedText() {
            using (MainForm form = new MainForm(new string[0])) {
                form.Show();
                Shared.Call(form, "ShowCredits");
                CreditsForm first = Shared.Get<CreditsForm>(form, "credits");
                Shared.Call(form, "ShowCredits");
                // While the window is open a second call reuses it. After Close a new one is made.
                Assert.Same(first, Shared.Get<CreditsForm>(form, "credits"));
                RichTextBox text = (RichTextBox)first.Controls[1];
                Assert.Contains("https://x.com/BravoTor", text.Text);
                first.Close();
                Shared.Call(form, "ShowCredits");
                Assert.NotSame(first, Shared.Get<CreditsForm>(form, "credits"));
                form.Close();
            }
        }

        [Fact]
        public void WindowsAreDrawnAtTheTestDpi() {
            // tests/run.sh sets OCEANDRIVE_TEST_DPI=144.
            Assert.Equal(144f, Scaling.Dpi);
            using (LoadingForm loading = new LoadingForm()) {
                loading.Show();
                // At 144 DPI every size is 1.5 times the 96 DPI layout: 560 x 236 becomes 840 x
                // 354.
                Assert.Equal(new System.Drawing.Size(840, 354), loading.ClientSize);
            }
            string was = Environment.GetEnvironmentVariable("OCEANDRIVE_TEST_DPI");
            Environment.SetEnvironmentVariable("OCEANDRIVE_TEST_DPI", "50");
            // A value of 50 is refused and reads as 0.
            Assert.Equal(0f, Shared.Call(typeof(Scaling), "TestDpi"));
            // Restoring the value lets later tests see 144 again.
            Environment.SetEnvironmentVariable("OCEANDRIVE_TEST_DPI", was);
        }
    }
}
