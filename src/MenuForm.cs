/*
 * Settings overlay shown over the running game: an OptionsPanel holds the options, a line counts
 * changes that need a restart, and buttons lead back, to the controls, to a restart or to
 * quitting. The form raises events instead of acting itself: subscribers to Back, Restart and Quit
 * decide what happens to the form and the game. The panel's Changed is passed on after the restart
 * count is updated. Everything below the panel is laid out from the panel's height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OceanDrive {
    // Frameless in-game menu: F1 opens it, the game keeps running behind it.
    internal class MenuForm : ScaledForm {
        private readonly OptionsPanel panel;
        private readonly Label waiting;

        /// <summary>
        /// Raised only when someone subscribes; with no handler, the buttons and keys do nothing.
        /// </summary>
        public event Action Back, Restart, Quit;
        public event Action<Opt> Changed;

        public MenuForm(Store store, Card card) {
            Text = "Ocean Drive settings";
            Theme.StyleWindow(this);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            // Manual placement leaves positioning to the code that shows the form.
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Back;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(680, 520);
            Padding = new Padding(1);

            Label title = Theme.Label("Settings", Theme.Head, Theme.Text);
            title.Location = new Point(28, 20);
            Label hint = Theme.Label("F1 or Esc: back to the game. The game keeps running behind this menu.",
                Theme.Small, Theme.Dim);
            hint.Location = new Point(30, 58);

            panel = new OptionsPanel(store, card, true, 624);
            panel.Location = new Point(28, 88);
            // The recount runs before the change is passed on, so the restart line is current when
            // subscribers react.
            panel.Changed += delegate(Opt o) { Count(); if (Changed != null) Changed(o); };

            waiting = Theme.Label("", Theme.Small, Theme.Accent);
            waiting.Location = new Point(30, 88 + panel.Height + 2);
            Label guide = Theme.Label("Game folder, Streamline folder and further switches: in the launcher window, after quitting.",
                Theme.Small, Theme.Dim);
            guide.Location = new Point(30, 88 + panel.Height + 22);

            int yButtons = 88 + panel.Height + 52;
            Button back = Theme.Button("Back to the game", true);
            back.Location = new Point(28, yButtons); back.Width = 160;
            Button keys = Theme.Button("Controls", false);
            keys.Location = new Point(198, yButtons); keys.Width = 130;
            Button restart = Theme.Button("Restart the game", false);
            restart.Location = new Point(338, yButtons); restart.Width = 150;
            Button quit = Theme.Button("Quit the game", false);
            quit.Location = new Point(498, yButtons); quit.Width = 154;

            back.Click += delegate { if (Back != null) Back(); };
            // The controls dialog is modal over this menu and gets true so it also stays topmost;
            // using disposes it when it closes.
            keys.Click += delegate { using (ControlsForm f = new ControlsForm(true)) f.ShowDialog(this); };
            restart.Click += delegate {
                // Restart and Quit fire only after a Yes; Ask makes No the default button, so
                // Enter declines.
                if (Ask("Restart the game now?\n\nSettings marked \"after restart\" take effect. Progress since the title's last save is lost.") && Restart != null) Restart();
            };
            quit.Click += delegate {
                if (Ask("Quit the game?\n\nProgress since the title's last save is lost.") && Quit != null) Quit();
            };

            Controls.AddRange(new Control[] { title, hint, panel, waiting, guide, back, keys, restart, quit });
            ClientSize = new Size(680, yButtons + 34 + 26);
            // KeyPreview lets the form see Escape and F1 even when a child control has focus.
            KeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.F1) { if (Back != null) Back(); }
            };
            Paint += delegate(object sender, PaintEventArgs e) {
                // With no border, this one-pixel accent rectangle outlines the window.
                using (Pen p = new Pen(Theme.Accent)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            };
            Count();
        }

        private bool Ask(string text) {
            return MessageBox.Show(this, text, Brand.Name, MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        private void Count() {
            // A count of 1 gives the singular sentence, 3 gives "3 changed settings ...", and 0
            // clears the line.
            int n = panel.WaitingForRestart();
            waiting.Text = n == 1 ? "1 changed setting takes effect after a restart of the game."
                : n != 0 ? n + " changed settings take effect after a restart of the game." : "";
        }

        /// <summary>
        /// Lets the owner reload the panel's values and update the restart count.
        /// </summary>
        public void Refill() { panel.Fill(); Count(); }
    }
}
