using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OceanDrive {
    public class ControlsTests {
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one.
        /// </summary>
        public ControlsTests() { Shared.Fresh(); }

        /// <summary>
        /// Returns -1 when no row has the id.
        /// </summary>
        static int Row(string id) { return Array.FindIndex(ActionBindings.Rows, r => r.Id == id); }

        static void Press(ControlsForm form, Keys key) {
            // ProcessCmdKey is protected, so it is reached by reflection. It gets an empty
            // Message, and only the key value carries meaning.
            Message message = new Message();
            typeof(ControlsForm).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(form, new object[] { message, key });
        }

        static string[] Saved() { return File.ReadAllLines(ActionBindings.FilePath); }

        [Fact]
        public void ClickingACellAndPressingAKeyBindsAndSavesIt() {
            using (ControlsForm form = new ControlsForm(false)) {
                // The cells hold two buttons per row. 2 * row is the primary key and 2 * row + 1
                // is the secondary, so row 3 uses buttons 6 and 7.
                Button jump = Shared.Get<Button[]>(form, "cells")[2 * Row("jump") + 1];
                Label hint = Shared.Get<Label>(form, "hint");
                Shared.Call(form, "Clicked", jump);
                // A refused key only changes the hint and leaves the cell waiting. That is why the
                // later Shift+W still binds, and Shift is dropped from it.
                Press(form, Keys.F1);
                Assert.Equal("F1 opens settings and F2 captures a frame.", hint.Text);
                Press(form, Keys.F15);
                Assert.Equal("F13-F17 are reserved for mouse buttons.", hint.Text);
                Press(form, Keys.Shift | Keys.W);
                Assert.Equal("W", jump.Text);
                Assert.Equal("Saved. W also binds Walk forward.", hint.Text);
                string[] lines = Saved();
                Assert.Equal("# default-catalog 6", lines[1]);
                // A bind line holds the row id, then the primary and secondary keys in hex. Space
                // stays at 20 and W lands in the second slot as 57.
                Assert.Contains("# bind jump 20 57", lines);
                // The line for key 57 lists every action on W: the new foot jump and, after the
                // separator, the action that was already there.
                Assert.Contains(lines, l => l.StartsWith("57 = ") && l.Contains("foot:INPUT_JUMP") && l.Contains("| INPUT_FRONTEND_MAP_MOVE_UD-"));
                Shared.Call(form, "Clicked", jump);
                // Delete clears only the captured slot, so the secondary goes back to 00.
                Press(form, Keys.Delete);
                Assert.Contains("# bind jump 20 00", Saved());
            }
        }

        [Fact]
        public void AllActionsSearchesAndEditsTheSameSlots() {
            using (ControlsForm form = new ControlsForm(false)) {
                ListBox actions = Shared.Get<ListBox>(form, "catalogActions");
                // The search matches action ids regardless of case, as well as labels.
                Shared.Call(form, "FilterCatalog", "input_melee_attack");
                Assert.Equal(new[] { "Melee / use (X)" }, actions.Items.Cast<object>().Select(i => i.ToString()));
                Shared.Call(form, "FilterCatalog", "loot");
                Assert.Equal("Loot3", actions.Items[0].ToString());
                Button primary = Shared.Get<Button[]>(form, "catalogKeys")[0];
                Assert.Equal("F", primary.Text);
                Shared.Call(form, "Clicked", primary);
                Press(form, Keys.G);
                // Catalog rows are saved under their action id. G is 47, and the untouched
                // secondary stays 00.
                Assert.Contains("# bind INPUT_LOOT3 47 00", Saved());
                Shared.Call(form, "Clicked", Shared.Get<Button[]>(form, "catalogKeys")[0]);
                Press(form, Keys.Escape);
                Shared.Call(form, "FilterCatalog", "input_dive");
                // INPUT_DIVE belongs to the Jump row, so its catalog key and the jump cell are one
                // slot, and J shows in both.
                Assert.Equal("Jump", actions.Items[0].ToString());
                Button jump = Shared.Get<Button[]>(form, "cells")[2 * Row("jump")];
                Shared.Call(form, "Clicked", Shared.Get<Button[]>(form, "catalogKeys")[0]);
                Press(form, Keys.J);
                Assert.Equal("J", jump.Text);
            }
        }

        [Fact]
        public void MouseSettingsAreWrittenAndResetRestoresTheKeys() {
            using (ControlsForm form = new ControlsForm(false)) {
                form.Show();
                Shared.Get<TrackBar>(form, "sensitivity").Value = 100;
                Shared.Get<CheckBox>(form, "invert").Checked = true;
                Shared.Get<CheckBox>(form, "mouse").Checked = false;
                // Load reads the file, so each change has to be written as soon as it is made. 20
                // is the sensitivity ceiling.
                ControlSet set = ControlSet.Load();
                Assert.Equal(20, set.Sensitivity);
                Assert.True(set.InvertY);
                Assert.False(set.Mouse);
                Shared.Call(form, "Clicked", Shared.Get<Button[]>(form, "cells")[2 * Row("jump")]);
                Press(form, Keys.K);
                // Reset writes the defaults back, so the K bound as jump's primary key returns to
                // Space.
                form.Controls.OfType<Button>().First(b => b.Text == "Reset bindings").PerformClick();
                Assert.Contains("# bind jump 20 00", Saved());
            }
        }

        [Fact]
        public void ControlSetReadsWhatItWritesAndClampsTheRest() {
            ControlSet set = new ControlSet();
            // Keys[4] is stored under the name "a", as the hand-written file below shows.
            set.Keys[4] = 0x4B;
            set.Sensitivity = 1.234;
            set.Save();
            ControlSet back = ControlSet.Load();
            Assert.Equal(0x4B, back.Keys[4]);
            // Sensitivity keeps two decimals, so 1.234 reads back as 1.23.
            Assert.Equal(1.23, back.Sensitivity);
            // Each bad line is dropped on its own. 1FF (511) reads as 0xFF and 99 clamps to 20.
            // "mouse 2" and "invert_y yes" give the values asserted below. NaN leaves the earlier
            // 20, the unknown line is ignored, and keys absent from the file keep their defaults
            // (27 at index 0).
            File.WriteAllText(ControlSet.FilePath, "a 1FF\nsensitivity 99\nmouse 2\ninvert_y yes\nsensitivity NaN\nunknown 1 2\n");
            back = ControlSet.Load();
            Assert.Equal(0xFF, back.Keys[4]);
            Assert.Equal(0, back.Keys[5]);
            Assert.Equal(20, back.Sensitivity);
            Assert.True(back.Mouse);
            Assert.False(back.InvertY);
            Assert.Equal(27, back.Keys[0]);
        }

        [Fact]
        public void OldBindingFilesAreMigratedByEnsureFile() {
            Directory.CreateDirectory(Store.Dir);
            // Marker 5: melee still at X alone takes today's default; other rows stay.
            File.WriteAllText(ActionBindings.FilePath, "# default-catalog 5\n# bind melee 58 00\n# bind jump 4B 00\n# bind INPUT_LOOT3 20 00\n");
            ActionBindings.EnsureFile();
            string[] lines = Saved();
            Assert.Contains("# default-catalog 6", lines);
            Assert.Contains("# bind melee 01 58", lines);
            Assert.Contains("# bind jump 4B 00", lines);
            Assert.Contains("# bind INPUT_LOOT3 20 00", lines);
            // No marker: INPUT_LOOT3 at Space alone takes its default, F.
            File.WriteAllText(ActionBindings.FilePath, "# bind INPUT_LOOT3 20 00\n# bind melee 58 00\n# bind jump 4B 00\n");
            ActionBindings.EnsureFile();
            lines = Saved();
            Assert.Contains("# bind INPUT_LOOT3 46 00", lines);
            Assert.Contains("# bind melee 58 00", lines);
            // The current marker: the file is left as it is.
            File.WriteAllText(ActionBindings.FilePath, "# default-catalog 6\n# bind melee 58 00\n");
            ActionBindings.EnsureFile();
            // A file already at marker 6 is not rewritten, so no rows are added and the two lines
            // stay two.
            Assert.Equal(2, Saved().Length);
        }

        [Fact]
        public void CatalogRowsCoverEachKindOfAction() {
            // Axis rows are split by sign, and each half has its own primary key.
            Assert.Equal(74, ActionBindings.Rows[Row("INPUT_SCRIPT_RIGHT_AXIS_X-")].Primary);
            Assert.Equal(76, ActionBindings.Rows[Row("INPUT_SCRIPT_RIGHT_AXIS_X+")].Primary);
            // A row named without a sign binds the + half only.
            Assert.Equal("INPUT_VEH_SUB_ASCEND_DESCEND+", ActionBindings.Rows[Row("INPUT_VEH_SUB_ASCEND_DESCEND")].Actions);
            ActionBindings.Binding menu = ActionBindings.Rows[Row("INPUT_FRONTEND_SOCIAL_CLUB")];
            Assert.Equal(13, menu.Primary);
            // A menu-only row has an empty foot part, so its actions begin with the " | "
            // separator.
            Assert.Equal(" | INPUT_FRONTEND_SOCIAL_CLUB", menu.Actions);
        }
    }
}
