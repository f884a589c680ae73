/*
 * Shows the credits text, read as UTF-8 from the assembly's embedded resource OceanDrive.Credits,
 * in a read-only rich text box that resizes with the window through its anchors.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace OceanDrive {
    // Window showing the embedded credits text; https links open in the browser.
    internal class CreditsForm : ScaledForm {
        public CreditsForm() {
            Text = "Ocean Drive - Credits";
            Icon = Brand.AppIcon;
            BackColor = Theme.Back;
            ForeColor = Theme.Text;
            Font = Theme.Body;
            StartPosition = FormStartPosition.CenterParent;
            // The minimum size keeps the anchored text box and the Close button from overlapping.
            MinimumSize = new Size(560, 420);
            ClientSize = new Size(680, 600);
            Label title = Theme.Label(Brand.Title, Theme.Head, Theme.Text);
            title.Location = new Point(24, 20);
            title.AutoSize = true;
            RichTextBox box = new RichTextBox();
            box.Location = new Point(24, 64);
            box.Size = new Size(632, 470);
            box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            box.BackColor = Theme.Panel;
            box.ForeColor = Theme.Text;
            box.Font = Theme.Body;
            box.BorderStyle = BorderStyle.None;
            box.ReadOnly = true;
            box.DetectUrls = true;
            box.AccessibleName = "Contributors and third-party credits";
            // If the resource is absent, GetManifestResourceStream returns null and the
            // StreamReader constructor throws, so the form cannot be built.
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("OceanDrive.Credits"))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                box.Text = reader.ReadToEnd();
            box.LinkClicked += delegate(object sender, LinkClickedEventArgs e) {
                Uri target;
                // Only absolute https links are opened, through the shell's default handler; any
                // other detected link does nothing when clicked.
                if (Uri.TryCreate(e.LinkText, UriKind.Absolute, out target)
                    && target.Scheme == Uri.UriSchemeHttps)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
            };
            Button close = Theme.Button("Close", false);
            close.Location = new Point(556, 550);
            close.Size = new Size(100, 30);
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            close.Click += delegate { Close(); };
            // As CancelButton, the Close button also answers the Escape key.
            CancelButton = close;
            Controls.AddRange(new Control[] { title, box, close });
        }
    }
}
