/*
 * Tests the options panel, card detection and recommended settings, each starting from an emptied
 * store. The panel is built from a Store and a Card. Tests reach its combo boxes through the Opt
 * that each box carries in its Tag. Results are read back from the box itself or by loading the
 * store again from disk, which shows that a pick is saved at once. Card detection is driven by
 * adapter keys written into the registry and deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace OceanDrive {
    public class OptionsTests {
        /// <summary>
        /// xUnit builds a new instance for each test, so saved settings are wiped before every test
        /// in the class.
        /// </summary>
        public OptionsTests() { Shared.Fresh(); }

        /// <summary>
        /// Finds the combo box whose Tag is the Opt with this key; First throws if the panel has no
        /// such box, and the test then fails.
        /// </summary>
        static ComboBox Box(OptionsPanel panel, string key) {
            return panel.Controls.OfType<ComboBox>().First(b => ((Opt)b.Tag).Key == key);
        }

        /// <summary>
        /// Selects by position in the Opt's Values, so the value must be spelled exactly as listed;
        /// an unlisted value gives index -1 and clears the selection.
        /// </summary>
        static void Pick(OptionsPanel panel, string key, string value) {
            ComboBox box = Box(panel, key);
            box.SelectedIndex = Array.IndexOf(((Opt)box.Tag).Values, value);
        }

        [Fact]
        public void FsrOrLosslessLowersQualityDlssToBalancedAndSaves() {
            // A folder holding sl.interposer.dll is what lets DLSS be offered here; the next test
            // leaves it unset and the box stays disabled.
            string sl = Shared.Folder("sl.interposer.dll");
            Store store = Store.Load();
            store.Set("streamline_dir", sl);
            Card card = new Card { Name = "NVIDIA GeForce RTX 4070", Gb = 12 };
            using (OptionsPanel panel = new OptionsPanel(store, card, false, 680)) {
                List<string> heard = new List<string>();
                panel.Changed += o => heard.Add(o.Key);
                Pick(panel, "dlss", "quality");
                Pick(panel, "framegen", "fsr");
                Assert.Equal("balanced", Store.Load().Get("dlss", ""));
                Assert.Equal("fsr", Store.Load().Get("framegen", ""));
                Assert.Equal(Array.IndexOf(((Opt)Box(panel, "dlss").Tag).Values, "balanced"), Box(panel, "dlss").SelectedIndex);
                // Only the two hand picks were heard, so lowering DLSS from quality to balanced
                // raised no Changed event of its own.
                Assert.Equal(new[] { "dlss", "framegen" }, heard);
                // Quality picked by hand afterwards stays.
                Pick(panel, "dlss", "quality");
                Assert.Equal("quality", Store.Load().Get("dlss", ""));
            }
        }

        [Fact]
        public void DlssBoxIsDisabledWithoutStreamlineAndItsHintSaysWhy() {
            Store store = Store.Load();
            store.Set("resolution", "1440");
            using (OptionsPanel panel = new OptionsPanel(store, new Card { Name = "NVIDIA GeForce RTX 4070", Gb = 12 }, false, 680)) {
                Assert.False(Box(panel, "dlss").Enabled);
                Assert.True(Box(panel, "framegen").Enabled);
                // ShowHint is not public, so it is invoked by reflection with the DLSS box's Opt.
                Shared.Call(panel, "ShowHint", (Opt)Box(panel, "dlss").Tag);
                Assert.EndsWith("(Set the Streamline folder in the launcher window first.)", panel.Hint.Text);
            }
            using (OptionsPanel panel = new OptionsPanel(store, new Card { Name = "AMD Radeon RX 7800 XT", Gb = 16 }, false, 680)) {
                Shared.Call(panel, "ShowHint", (Opt)Box(panel, "dlss").Tag);
                Assert.EndsWith("(No NVIDIA card found.)", panel.Hint.Text);
            }
        }

        [Fact]
        public void MenuCountsChangedRestartOptionsOnly() {
            Store store = Store.Load();
            using (OptionsPanel panel = new OptionsPanel(store, new Card(), true, 624)) {
                Pick(panel, "priority", "high");
                // Changing priority leaves the count at zero, while changing fps raises it to one
                // and shows an "after restart" label.
                Assert.Equal(0, panel.WaitingForRestart());
                Pick(panel, "fps", "60");
                Assert.Equal(1, panel.WaitingForRestart());
                Assert.Contains(panel.Controls.OfType<Label>(), l => l.Text == "after restart");
            }
        }

        [Fact]
        public void CardIsTheAdapterWithTheMostMemory() {
            const string adapters = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
            Assert.Equal("", Card.Detect().Name);
            try {
                using (RegistryKey a = Registry.LocalMachine.CreateSubKey(adapters + @"\0000")) {
                    a.SetValue("DriverDesc", "Intel UHD Graphics 770");
                    // 2147483648 bytes is 2 GiB, and the second adapter's 17179869184 bytes is 16
                    // GiB (17179869184 / 1073741824), so the second adapter wins and its Gb reads
                    // 16.
                    a.SetValue("HardwareInformation.qwMemorySize", 2147483648L, RegistryValueKind.QWord);
                }
                using (RegistryKey b = Registry.LocalMachine.CreateSubKey(adapters + @"\0001")) {
                    b.SetValue("DriverDesc", "NVIDIA GeForce RTX 5070 Ti");
                    b.SetValue("HardwareInformation.qwMemorySize", 17179869184L, RegistryValueKind.QWord);
                }
                Card card = Card.Detect();
                Assert.Equal("NVIDIA GeForce RTX 5070 Ti", card.Name);
                Assert.Equal(16, card.Gb);
                Assert.True(card.Nvidia && card.Rtx50 && !card.Amd);
            } finally { Registry.LocalMachine.DeleteSubKeyTree(adapters); }
        }

        [Fact]
        public void RecommendedPicksFollowTheCard() {
            Card card = new Card { Name = "NVIDIA GeForce RTX 4070 SUPER", Gb = 12 };
            string found;
            List<string> notes = new List<string>();
            List<KeyValuePair<string, string>> pick = Recommended.For(Store.Load(), card, out found, notes);
            Assert.Contains("Graphics card: NVIDIA GeForce RTX 4070 SUPER, 12 GB", found);
            Assert.Contains(new KeyValuePair<string, string>("resolution", "1440"), pick);
            // The fresh store has no streamline_dir, so the notes say that DLSS is not set up.
            Assert.Contains(notes, n => n.StartsWith("DLSS is not set up"));
            // A 12 GB RTX 4070 SUPER gets 1440, while an 8 GB RTX 3060 gets 1080; the same notes
            // list is reused for both calls.
            pick = Recommended.For(Store.Load(), new Card { Name = "NVIDIA GeForce RTX 3060", Gb = 8 }, out found, notes);
            Assert.Contains(new KeyValuePair<string, string>("resolution", "1080"), pick);
        }
    }
}
