/*
 * Edits the keyboard and mouse bindings and the mouse-look settings, saving each change as soon as
 * it is made. Each action group gets its own tab with two buttons per action. An extra tab lists
 * every action with a search box and two buttons for the selected action, and both kinds of button
 * share one listening state. Clicking a button starts listening; ProcessCmdKey then takes the next
 * key, or Pressed takes the next mouse button, and Bind writes that code into bindings.Keys at the
 * button's Tag index, saves, and reports clashes. Fill copies the stored values into every control
 * while the filling flag mutes their change handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OceanDrive {
    // Keyboard bindings: click a key, then press a key or mouse button for it.
    // Each action has a primary and a secondary key.
    internal class ControlsForm : ScaledForm {
        private readonly ControlSet set = ControlSet.Load();
        private readonly ActionBindings bindings = ActionBindings.Load();
        /// <summary>
        /// One button per binding slot at index 2 * row + slot, where row indexes
        /// ActionBindings.Rows and slot 0 is primary and 1 is secondary, the same layout as
        /// bindings.Keys. An entry stays null when its row's group has no tab, which is why every
        /// use checks it.
        /// </summary>
        private readonly Button[] cells = new Button[ActionBindings.Rows.Length * 2];
        /// <summary>
        /// The two slot buttons of the All actions tab; their Tag holds the cells index of the
        /// selected action, or null when nothing is selected.
        /// </summary>
        private readonly Button[] catalogKeys = new Button[2];
        private ListBox catalogActions;
        private readonly Label hint;
        private readonly CheckBox mouse, invert;
        private readonly TrackBar sensitivity;
        private readonly Label sensitivityValue;
        /// <summary>
        /// The button waiting for a key or mouse button, or null when none is waiting.
        /// </summary>
        private Button listening;
        /// <summary>
        /// justBound swallows the Click that follows a left-button MouseDown used as a binding, so
        /// that click does not start listening again; filling is true while Fill sets control
        /// values, so their handlers don't save.
        /// </summary>
        private bool justBound, filling;

        public ControlsForm(bool overGame) {
            Text = "Ocean Drive controls";
            Theme.StyleWindow(this);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            // Staying topmost keeps the dialog above the game window when it is opened over the
            // game.
            TopMost = overGame;
            KeyPreview = true;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Back; ForeColor = Theme.Text; Font = Theme.Body;
            AutoScaleMode = AutoScaleMode.None;

            Label title = Theme.Label("Controls: keyboard and mouse", Theme.Head, Theme.Text);
            title.Location = new Point(24, 16);
            hint = Theme.Label("Click a key, then press a key or a mouse button for it. Delete clears it. A gamepad works beside these.", Theme.Small, Theme.Dim);
            hint.Location = new Point(26, 54);
            Label note = Theme.Label("The game activates walking, driving and flying controls as you play.", Theme.Small, Theme.Accent);
            note.Location = new Point(26, 75);
            Controls.AddRange(new Control[] { title, hint, note });

            TabControl tabs = new TabControl();
            tabs.Location = new Point(24, 102); tabs.Size = new Size(880, 390);
            Controls.Add(tabs);
            // Rows fill a column of nine 37-pixel rows, then move 432 pixels right; the tenth row
            // of a group (localRow 9) lands at x = 12 + 432 = 444, y = 13.
            const int cell = 37, rowsPerColumn = 9, columnSpacing = 432;
            for (int group = 0; group < ActionBindings.Groups.Length; group++) {
                TabPage page = new TabPage(ActionBindings.Groups[group]);
                page.BackColor = Theme.Back; tabs.TabPages.Add(page);
                int localRow = 0;
                for (int r = 0; r < ActionBindings.Rows.Length; r++) {
                    ActionBindings.Binding row = ActionBindings.Rows[r];
                    if (row.Group != group) continue;
                    int x = 12 + localRow / rowsPerColumn * columnSpacing, y = 13 + localRow % rowsPerColumn * cell;
                    localRow++;
                    Label nm = Theme.Label(row.Label, Theme.Body, Theme.Text);
                    nm.Location = new Point(x, y + 6);
                    page.Controls.Add(nm);
                    for (int k = 0; k < 2; k++) {
                        Button b = Theme.Button("", false);
                        b.Height = 28; b.Width = 118;
                        b.Location = new Point(x + 170 + k * 126, y);
                        // The Tag carries the slot's index into bindings.Keys, which StopListening
                        // and Bind read back.
                        b.Tag = 2 * r + k;
                        b.AccessibleName = row.Label + (k == 0 ? ", primary key" : ", secondary key");
                        // b is declared inside the loop, so each handler captures its own button.
                        b.Click += delegate { Clicked(b); };
                        // While listening, a mouse button pressed on any slot button binds to the
                        // listening slot, not to the button under the pointer.
                        b.MouseDown += delegate(object sender, MouseEventArgs e) { Pressed((Button)sender, e); };
                        cells[2 * r + k] = b;
                        page.Controls.Add(b);
                    }
                }
            }
            AddActionCatalog(tabs);
            // Switching tabs cancels listening, so a button on the tab being left is not left
            // showing the prompt.
            tabs.Selecting += delegate { StopListening(); };

            int below = tabs.Bottom + 14;
            mouse = new CheckBox();
            mouse.Text = "The mouse turns the camera (the cursor is hidden over the game)";
            mouse.AutoSize = true;
            mouse.ForeColor = Theme.Text;
            mouse.Location = new Point(26, below);
            // Each option handler returns early during Fill and otherwise saves the set at once.
            mouse.CheckedChanged += delegate { if (filling) return; set.Mouse = mouse.Checked; set.Save(); };
            Label spLabel = Theme.Label("Mouse sensitivity", Theme.Body, Theme.Text);
            spLabel.Location = new Point(26, below + 34);
            sensitivity = new TrackBar();
            sensitivity.Minimum = 0; sensitivity.Maximum = 100;
            sensitivity.SmallChange = 1; sensitivity.LargeChange = 10; sensitivity.TickStyle = TickStyle.None;
            sensitivity.AutoSize = false; sensitivity.Size = new Size(295, 28);
            sensitivity.Location = new Point(143, below + 28);
            sensitivity.BackColor = Theme.Back;
            sensitivity.AccessibleName = "Mouse sensitivity";
            // Clicking the value beside the slider puts the keyboard focus in the slider.
            sensitivityValue = Theme.Label("", Theme.Body, Theme.Accent);
            sensitivityValue.Location = new Point(446, below + 34);
            sensitivityValue.Click += delegate { sensitivity.Focus(); };
            sensitivity.ValueChanged += delegate {
                if (filling) return;
                // The slider is logarithmic, from 0.1x to 20x.
                set.Sensitivity = Math.Round(0.1 * Math.Pow(200, sensitivity.Value / 100.0), 2);
                ShowSensitivity(); set.Save();
            };
            invert = new CheckBox();
            invert.Text = "Invert vertical"; invert.AutoSize = true; invert.ForeColor = Theme.Text;
            invert.Location = new Point(505, below + 33);
            invert.CheckedChanged += delegate { if (filling) return; set.InvertY = invert.Checked; set.Save(); };

            Button reset = Theme.Button("Reset bindings", false);
            reset.Width = 120;
            reset.Location = new Point(650, below + 26);
            // Listening stops before the reset, and Fill then redraws every slot and option from
            // the restored values.
            reset.Click += delegate {
                StopListening();
                bindings.Reset();
                SaveBindings("Default keys restored.");
                Fill();
            };
            Button done = Theme.Button("Done", true);
            done.Width = 120;
            done.Location = new Point(784, below + 26);
            done.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { mouse, spLabel, sensitivity, sensitivityValue, invert, reset, done });
            ClientSize = new Size(928, below + 26 + 34 + 20);
            Fill();
        }

        private void AddActionCatalog(TabControl tabs) {
            TabPage page = new TabPage("All actions");
            page.BackColor = Theme.Back;
            tabs.TabPages.Add(page);
            Label searchLabel = Theme.Label("Search actions", Theme.Body, Theme.Text);
            searchLabel.Location = new Point(14, 15);
            TextBox search = new TextBox {
                Location = new Point(115, 12), Width = 438,
                BackColor = Theme.Panel, ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                AccessibleName = "Search actions"
            };
            catalogActions = new ListBox {
                Location = new Point(14, 48), Size = new Size(539, 285),
                BackColor = Theme.Panel, ForeColor = Theme.Text,
                AccessibleName = "Game actions", IntegralHeight = false
            };
            page.Controls.AddRange(new Control[] { searchLabel, search, catalogActions });
            for (int k = 0; k < catalogKeys.Length; k++) {
                Button b = Theme.Button("", false);
                b.Location = new Point(574, 54 + k * 44);
                b.Width = 240;
                b.AccessibleName = k == 0 ? "Primary binding" : "Secondary binding";
                b.Click += delegate { Clicked(b); };
                b.MouseDown += delegate(object sender, MouseEventArgs e) { Pressed((Button)sender, e); };
                catalogKeys[k] = b;
                page.Controls.Add(b);
            }
            Label note = Theme.Label(
                "Choose an action and a key slot.\nRestart to load native binding changes.",
                Theme.Small, Theme.Dim);
            note.Location = new Point(574, 151);
            page.Controls.Add(note);
            catalogActions.SelectedIndexChanged += delegate { RefreshCatalogKeys(); };
            search.TextChanged += delegate { FilterCatalog(search.Text); };
            // An empty search matches every row, since IndexOf with an empty string returns 0, so
            // the list starts full.
            FilterCatalog("");
        }

        /// <summary>
        /// List entry holding a row index; the ListBox displays it through ToString, so the user
        /// sees the row's label.
        /// </summary>
        private sealed class CatalogItem {
            public readonly int Index;
            public CatalogItem(int index) { Index = index; }
            public override string ToString() {
                return ActionBindings.Rows[Index].Label;
            }
        }

        /// <summary>
        /// Rebuilds the list from rows whose label or action text contains the trimmed search text,
        /// ignoring case, and selects the first hit.
        /// </summary>
        private void FilterCatalog(string text) {
            catalogActions.BeginUpdate();
            catalogActions.Items.Clear();
            string needle = text.Trim();
            for (int r = 0; r < ActionBindings.Rows.Length; r++) {
                ActionBindings.Binding row = ActionBindings.Rows[r];
                if (row.Label.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        row.Actions.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    catalogActions.Items.Add(new CatalogItem(r));
            }
            if (catalogActions.Items.Count > 0) catalogActions.SelectedIndex = 0;
            catalogActions.EndUpdate();
            // Called directly as well, so the slot buttons are also updated, and disabled, when no
            // row matches.
            RefreshCatalogKeys();
        }

        private void RefreshCatalogKeys() {
            // Listening stops first, while the listening button's Tag still names its old slot,
            // because StopListening reads that Tag to restore its text.
            StopListening();
            CatalogItem item = catalogActions.SelectedItem as CatalogItem;
            for (int k = 0; k < catalogKeys.Length; k++) {
                Button b = catalogKeys[k];
                b.Enabled = item != null;
                if (item == null) { b.Text = k == 0 ? "Primary key" : "Secondary key"; b.Tag = null; continue; }
                // Same index rule as the grid, so row 3's secondary slot is 3 * 2 + 1 = 7 and both
                // tabs edit one bindings.Keys entry.
                int cellIndex = item.Index * 2 + k;
                b.Tag = cellIndex;
                b.Text = ControlSet.KeyName(bindings.Keys[cellIndex]);
            }
        }

        private void Fill() {
            // filling stays set while the checkboxes and slider are assigned, so their change
            // handlers neither write back nor save.
            filling = true;
            for (int r = 0; r < cells.Length; r++)
                if (cells[r] != null) cells[r].Text = ControlSet.KeyName(bindings.Keys[r]);
            RefreshCatalogKeys();
            mouse.Checked = set.Mouse;
            // Inverse of the slider formula: 1x gives 100 * log200(10), about 43.46, shown as
            // position 43; stored values from 0.1x to 20x land in 0 to 100.
            sensitivity.Value = (int)Math.Round(100 * Math.Log(set.Sensitivity / 0.1, 200));
            ShowSensitivity();
            invert.Checked = set.InvertY;
            filling = false;
        }

        private void ShowSensitivity() {
            // Invariant culture keeps the dot as the decimal separator; 1.41 shows as 1.41x and 2
            // as 2x.
            sensitivityValue.Text = set.Sensitivity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "x";
        }

        /// <summary>
        /// Starts listening on b; clicking another button moves listening there, restoring the
        /// previous button's text first.
        /// </summary>
        private void Clicked(Button b) {
            if (justBound) { justBound = false; return; }
            StopListening();
            listening = b;
            b.Text = "press a key...";
        }

        private void StopListening() {
            if (listening == null) return;
            // Restores the key name from the slot's current binding, so after Bind it shows the
            // new key and after a cancel the old one.
            listening.Text = ControlSet.KeyName(bindings.Keys[(int)listening.Tag]);
            listening = null;
        }

        private void Pressed(Button b, MouseEventArgs e) {
            if (listening == null) return;
            // Mouse buttons map to the Windows virtual-key codes 1, 2, 4, 5 and 6, the same code
            // space as keyboard keys; other buttons are ignored.
            int vk = e.Button == MouseButtons.Left ? 1 :
                e.Button == MouseButtons.Right ? 2 :
                e.Button == MouseButtons.Middle ? 4 :
                e.Button == MouseButtons.XButton1 ? 5 :
                e.Button == MouseButtons.XButton2 ? 6 : 0;
            if (vk == 0) return;
            // Only the left button is followed by a Click on the button, so only it sets the flag.
            justBound = e.Button == MouseButtons.Left;
            Bind(vk);
        }

        // Binds the listened cell to vk and reports other actions of the same group that share it.
        private void Bind(int vk) {
            int i = (int)listening.Tag;
            bindings.Keys[i] = vk;
            // The key is stored before StopListening, so the button text shows the new binding.
            StopListening();
            string detail = "";
            for (int r = 0; r < cells.Length; r++) {
                // Skips clearing (vk 0), both slots of the action being bound, and slots with
                // other keys; binding row 3's primary (i = 6) checks every cell except 6 and 7.
                if (vk == 0 || r / 2 == i / 2 || bindings.Keys[r] != vk) continue;
                // Only actions in the same group count as clashes; one key may serve actions in
                // different groups.
                if (ActionBindings.Rows[r / 2].Group != ActionBindings.Rows[i / 2].Group) continue;
                detail += (detail.Length > 0 ? ", " : "") + ActionBindings.Rows[r / 2].Label;
            }
            // The grid button and the catalog buttons can both show this slot, so both are
            // refreshed.
            if (cells[i] != null) cells[i].Text = ControlSet.KeyName(vk);
            RefreshCatalogKeys();
            SaveBindings(detail.Length > 0 ? "Saved. " + ControlSet.KeyName(vk) + " also binds " + detail + "." : "Saved.");
        }

        private void SaveBindings(string message) {
            // If saving fails, the new binding stays in memory and only the hint reports the
            // error.
            try { bindings.Save(); hint.Text = message; }
            catch (System.IO.IOException ex) { hint.Text = "Could not save controls. " + ex.Message; }
            catch (UnauthorizedAccessException ex) { hint.Text = "Could not save controls. " + ex.Message; }
        }

        /// <summary>
        /// ProcessCmdKey sees keys such as Tab, the arrows and Enter before the dialog uses them
        /// for navigation, so any of them can be bound; returning true consumes the key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (listening != null) {
                Keys key = keyData & Keys.KeyCode;
                // F1 and F2 are refused with a hint, and listening continues.
                if (key == Keys.F1 || key == Keys.F2) {
                    hint.Text = "F1 opens settings and F2 captures a frame.";
                    return true;
                }
                // F13 to F17 are refused the same way, and listening continues.
                if (key >= Keys.F13 && key <= Keys.F17) {
                    hint.Text = "F13-F17 are reserved for mouse buttons.";
                    return true;
                }
                // Keys.KeyCode has already stripped the modifier bits; Delete clears the slot with
                // 0, and any other key binds its low byte, so A (65) binds 65.
                Bind(key == Keys.Delete ? 0 : (int)key & 0xff);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
