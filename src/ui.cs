using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace OceanDrive {
  static class Brand { public const string Name = "Ocean Drive"; public const string Title = "Ocean Drive by BravoTor";
    // The icon beside the window titles and in the taskbar: the program's own.
    public static readonly Icon AppIcon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
    public static readonly Font Wordmark = Scaling.Font("Bahnschrift", 27, FontStyle.Bold); }
  // The screen scaling, asked of the screen itself, or a test value from the
  // environment. And the scale a window is drawn at: fitted to the work area,
  // with the window scrolling when the scaled client is larger than the screen.
  static class Scaling {
    /// <summary>
    /// Declared before Dpi: static fields start in text order, so screen is set when Dpi falls back
    /// to it and when Font divides by it.
    /// </summary>
    static readonly float screen = ScreenDpi();
    public static readonly float Dpi = TestDpi() > 0 ? TestDpi() : screen;
    static float ScreenDpi() { try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX > 0 ? g.DpiX : 96f; } catch (Exception) { return 96f; } }
    static float TestDpi() { float v; string s = Environment.GetEnvironmentVariable("OCEANDRIVE_TEST_DPI");
      // Only 72 to 480 is accepted, read with the invariant culture ("144" or "144.5"); anything
      // else gives 0, and the screen DPI is used.
      return s != null && float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) && v >= 72 && v <= 480 ? v : 0; }
    // Font sizes scaled by the drawing DPI against the screen's.
    public static Font Font(string name, float points) { return new Font(name, points * Dpi / screen); }
    public static Font Font(string name, float points, FontStyle style) { return new Font(name, points * Dpi / screen, style); }
    // Fit the scaled form to the work area under its top-left corner, keeping
    // that corner; scroll when the scaled client does not fit.
    public static void Fit(Form f) {
      // Layouts are in 96-DPI pixels, so 144 DPI gives 1.5; within 1% of 1 the form is left as it
      // is.
      float ratio = Dpi / 96f; if (Math.Abs(ratio - 1f) < 0.01f) return;
      Point at = f.Location; Size cc = f.ClientSize;
      f.Scale(new SizeF(ratio, ratio)); f.Location = at;
      // Taken from the client size before scaling: 560 x 236 at 1.5 gives 840 x 354.
      Size sc = new Size((int)Math.Round(cc.Width * ratio), (int)Math.Round(cc.Height * ratio));
      Rectangle area = Screen.FromPoint(at).WorkingArea;
      int dw = f.Width - f.ClientSize.Width, dh = f.Height - f.ClientSize.Height;
      if (sc.Width + dw > area.Width || sc.Height + dh > area.Height) {
        f.Size = new Size(Math.Min(sc.Width + dw, area.Width), Math.Min(sc.Height + dh, area.Height));
        f.AutoScroll = true; f.AutoScrollMinSize = sc; } }
  }
  // A form that scales itself to the screen when it is loaded.
  class ScaledForm : Form {
    bool fitted;
    /// <summary>
    /// Only once per form: fitting again would multiply in the ratio a second time.
    /// </summary>
    protected override void OnLoad(EventArgs e) { if (!fitted) { fitted = true; Scaling.Fit(this); } base.OnLoad(e); }
  }
  static class Theme {
    public static readonly Color Back = Color.FromArgb(17, 16, 22);
    public static readonly Color Panel = Color.FromArgb(33, 27, 42);
    public static readonly Color Text = Color.FromArgb(248, 237, 244);
    public static readonly Color Dim = Color.FromArgb(191, 176, 194);
    public static readonly Color Accent = Color.FromArgb(255, 82, 142);
    public static readonly Color Good = Color.FromArgb(120, 200, 130);
    public static readonly Font Body = Scaling.Font("Segoe UI", 9.5f), Small = Scaling.Font("Segoe UI", 8.5f), Head = Scaling.Font("Segoe UI Semibold", 17);

    // Native dark title bar (DWM, Windows 11). Safe no-op elsewhere.
    public static void StyleWindow(Form form) {
      form.Icon = Brand.AppIcon;
      // The handle may not exist yet, and a recreated one starts without the attribute, so this
      // runs on every creation.
      form.HandleCreated += delegate {
        // High Contrast paints the system frame.
        if (SystemInformation.HighContrast) return;
        int on = 1;
        Native.DwmSetWindowAttribute(form.Handle, 20, ref on, sizeof(int));
      };
    }
    // A flat themed button: white text, pink fill when the click should stand out.
    public static Button Button(string text, bool accent) {
      var b = new Button();
      b.Text = text;
      b.UseMnemonic = false; // show & as itself
      b.FlatStyle = FlatStyle.Flat;
      b.FlatAppearance.BorderColor = accent ? Accent : Color.FromArgb(101, 77, 101);
      b.BackColor = accent ? Accent : Panel;
      b.ForeColor = accent ? Back : Text;
      b.FlatAppearance.MouseOverBackColor = accent ? Color.FromArgb(255, 126, 172) : Color.FromArgb(50, 39, 61);
      b.FlatAppearance.MouseDownBackColor = accent ? Color.FromArgb(237, 68, 128) : Color.FromArgb(61, 43, 67);
      b.Font = accent ? Scaling.Font("Segoe UI Semibold", 10.5f) : Body;
      b.Height = 34;
      // Disabled buttons keep the pink fill, so the greyed text loses the contrast: repaint the fill.
      b.EnabledChanged += delegate { b.BackColor = b.Enabled || !accent ? (b.Enabled && accent ? Accent : Panel) : Panel;
        b.ForeColor = !b.Enabled ? Dim : (accent ? Back : Text);
        b.FlatAppearance.BorderColor = b.Enabled ? (accent ? Accent : Color.FromArgb(101, 77, 101)) : Color.FromArgb(101, 77, 101); };
      b.Paint += delegate(object sender, PaintEventArgs e) {
        if (b.Enabled) return;
        // Greyed, but in the theme: panel fill, dim text.
        Color fill = SystemInformation.HighContrast ? SystemColors.Control : Panel;
        Color ink = SystemInformation.HighContrast ? SystemColors.GrayText : Dim;
        using (var brush = new SolidBrush(fill)) e.Graphics.FillRectangle(brush, b.ClientRectangle);
        ControlPaint.DrawBorder(e.Graphics, b.ClientRectangle, Color.FromArgb(101, 77, 101), ButtonBorderStyle.Solid);
        TextRenderer.DrawText(e.Graphics, b.Text, b.Font, b.ClientRectangle, ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix); };
      return b;
    }
    // DrawMode.OwnerDrawFixed paints the dropdown items and the collapsed
    // box itself, so the colours follow the theme.
    public static void DrawOption(object sender, DrawItemEventArgs e) {
      var box = (ComboBox)sender;
      // The collapsed box (ComboBoxEdit) keeps the panel colours when selected; only the
      // highlighted row of the open list turns pink.
      bool picked = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
      Color fill = picked ? Accent : Panel, ink = !box.Enabled ? Dim : (picked ? Back : Text);
      if (SystemInformation.HighContrast) {
        // The system colours in High Contrast.
        fill = picked ? SystemColors.Highlight : SystemColors.Window;
        ink = !box.Enabled ? SystemColors.GrayText : (picked ? SystemColors.HighlightText : SystemColors.WindowText);
      }
      using (var brush = new SolidBrush(fill)) e.Graphics.FillRectangle(brush, e.Bounds);
      if (e.Index >= 0) {
        Rectangle glyph = Rectangle.Inflate(e.Bounds, -3, 0);
        TextRenderer.DrawText(e.Graphics, box.GetItemText(box.Items[e.Index]), box.Font, glyph, ink,
          TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
      }
      e.DrawFocusRectangle();
    }
    public static Label Label(string text, Font font, Color color) {
      return new Label { Text = text, UseMnemonic = false, Font = font, ForeColor = color, BackColor = Color.Transparent, AutoSize = true };
    }
  }
  // A panel of pick boxes with their hints. menu: a badge per pick telling
  // whether it applies at once or after a restart.
  class OptionsPanel : Panel {
    readonly Store store;
    readonly Card card;
    readonly Opt[] options;
    readonly Dictionary<string, ComboBox> boxes = new Dictionary<string, ComboBox>();
    readonly Dictionary<string, string> atStart = new Dictionary<string, string>();
    bool filling;
    public Label Hint;
    public event Action<Opt> Changed;
    public OptionsPanel(Store store, Card card, bool menu, int width) {
      this.store = store;
      this.card = card;
      options = Settings.Options(card);
      BackColor = Theme.Back;
      Width = width;
      // edge is the label column and extra the badge column. At width 500 with menu, a box is 500
      // - 130 - 96 - 10 = 264 wide.
      int y = 0, edge = 130, extra = menu ? 96 : 0;
      foreach (Opt o in options) {
        Label lb = Theme.Label(o.Label, Theme.Body, Theme.Text); lb.Location = new Point(0, y + 5); Controls.Add(lb);
        var box = new ComboBox();
        box.DropDownStyle = ComboBoxStyle.DropDownList;
        box.FlatStyle = FlatStyle.Flat; box.BackColor = Theme.Panel; box.ForeColor = Theme.Text; box.Font = Theme.Body;
        box.DrawMode = DrawMode.OwnerDrawFixed;
        box.DrawItem += Theme.DrawOption;
        box.HandleCreated += delegate { if (!SystemInformation.HighContrast) Native.SetWindowTheme(box.Handle, "DarkMode_Explorer", null); };
        box.Location = new Point(edge, y);
        box.Width = width - edge - extra - (menu ? 10 : 0);
        box.Items.AddRange(o.Names);
        box.Tag = o;
        box.SelectedIndexChanged += OnPick;
        box.Enter += delegate(object sender, EventArgs args) { ShowHint((Opt)((ComboBox)sender).Tag); };
        Controls.Add(box); boxes[o.Key] = box;
        if (menu) {
          Label mark = Theme.Label(o.Live ? "at once" : "after restart", Theme.Small, o.Live ? Theme.Good : Theme.Accent);
          mark.Location = new Point(width - extra, y + 6);
          Controls.Add(mark); }
        y += 32; }
      Hint = new Label(); Hint.Font = Theme.Small; Hint.ForeColor = Theme.Dim; Hint.BackColor = Theme.Back;
      Hint.Location = new Point(0, y + 4); Hint.Size = new Size(width, 64); Controls.Add(Hint);
      Height = y + 72;
      // Runs with filling set, so loading the boxes writes nothing back to the store.
      Fill();
      // What is running now: "after restart" counts changes against these.
      foreach (Opt o in options) atStart[o.Key] = store.Get(o.Key, o.Otherwise);
    }
    // Fill the boxes from the settings. Called again after each pick.
    public void Fill() {
      filling = true;
      foreach (Opt o in options) {
        ComboBox box = boxes[o.Key];
        int i = Array.IndexOf(o.Values, store.Get(o.Key, o.Otherwise));
        // A stored value the option does not list shows the default, and the store is left
        // unchanged.
        box.SelectedIndex = i < 0 ? Array.IndexOf(o.Values, o.Otherwise) : i;
      }
      bool usable = Settings.DlssUsable(store, card);
      // Options(card) must always include dlss, framegen and build, or these lookups throw.
      boxes["dlss"].Enabled = usable;
      // Frame generation stays active: its FSR and lossless choices do not need DLSS.
      boxes["framegen"].Enabled = true;
      // The build setting needs a recording in the diag folder.
      boxes["build"].Enabled = Settings.DiagThere();
      filling = false;
    }
    // How many settings that are not live differ from those the game started with.
    public int WaitingForRestart() {
      int n = 0;
      // Live options never count; the others compare the stored text with the text read when the
      // panel was built.
      foreach (Opt o in options) if (!o.Live && atStart[o.Key] != store.Get(o.Key, o.Otherwise)) n++;
      return n;
    }
    void ShowHint(Opt o) {
      string note = "";
      // && binds before ||: the note shows on the DLSS box when DLSS cannot be used, and on the
      // frame generation box when it cannot and neither lossless nor fsr is chosen.
      if (o.Key == "dlss" && !Settings.DlssUsable(store, card) || (o.Key == "framegen" && !Settings.DlssUsable(store, card) && store.Get("framegen", "0") != "lossless" && store.Get("framegen", "0") != "fsr"))
        note = Settings.SeriesS(store) ? " (Not with the Series S profile.)"
          : (!card.Nvidia && card.Gb > 0) ? " (No NVIDIA card found.)" : " (Set the Streamline folder in the launcher window first.)";
      Hint.Text = o.Hint + note;
    }
    void OnPick(object sender, EventArgs e) {
      // Fill sets SelectedIndex, which raises this event; without the guard each fill would write,
      // save and refill again.
      if (filling) return;
      ComboBox box = (ComboBox)sender;
      Opt o = (Opt)box.Tag;
      if (box.SelectedIndex < 0) return;
      store.Set(o.Key, o.Values[box.SelectedIndex]);
      // Lighter upscaling when frame generation is turned on.
      string gen = store.Get("framegen", "0"), dlss = store.Get("dlss", "balanced");
      // This only happens when frame generation itself was just set to fsr or lossless; picking
      // quality by hand later stays.
      if (o.Key == "framegen" && (gen == "fsr" || gen == "lossless") && (dlss == "quality" || dlss == "dlaa")) store.Set("dlss", "balanced");
      // Fill comes after the writes, so the boxes show a lowered DLSS setting. Listeners hear of
      // the pick last.
      store.Save(); Fill(); ShowHint(o);
      if (Changed != null) Changed(o);
    }
  }
  // A small window that stays on screen while the game is being prepared.
  class LoadingForm : ScaledForm {
    readonly Label stage, detail; readonly ProgressBar bar; readonly Button skip;
    public event Action Cancelled;
    public event Action Skipped;
    public LoadingForm() {
      Text = Brand.Title; Theme.StyleWindow(this);
      FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ControlBox = false;
      // With no automatic scaling, only Scaling.Fit scales this fixed layout.
      StartPosition = FormStartPosition.CenterScreen; BackColor = Theme.Back; AutoScaleMode = AutoScaleMode.None; ClientSize = new Size(560, 236);
      Label head = Theme.Label("Getting ready", Theme.Head, Theme.Text); head.Location = new Point(24, 18);
      stage = Theme.Label("", Theme.Body, Theme.Text); stage.Location = new Point(26, 66);
      bar = new ProgressBar(); bar.Location = new Point(26, 94); bar.Size = new Size(508, 14);
      bar.Style = ProgressBarStyle.Marquee; bar.MarqueeAnimationSpeed = 25;
      detail = new Label(); detail.Font = Theme.Small; detail.ForeColor = Theme.Dim; detail.Location = new Point(26, 114); detail.Size = new Size(508, 66);
      Button cancel = Theme.Button("Cancel", false); cancel.Location = new Point(444, 186); cancel.Width = 90;
      cancel.Click += delegate { if (Cancelled != null) Cancelled(); };
      skip = Theme.Button("Skip: compile while playing", false); skip.Location = new Point(236, 186); skip.Width = 198; skip.Visible = false;
      // Disabled at once, so a second click does not raise Skipped again until CanSkip(true).
      skip.Click += delegate { skip.Enabled = false; if (Skipped != null) Skipped(); };
      Controls.AddRange(new Control[] { head, stage, bar, detail, skip, cancel });
    }
    // "Skip" ends the wait; the rest compiles while the game runs.
    public void CanSkip(bool can) { skip.Visible = can; skip.Enabled = can; }
    public void ShowStage(string stageText, string detailText, int done, int total) {
      stage.Text = stageText; detail.Text = detailText;
      // Maximum is set before Value, and done is capped at total: 12 of 10 shows a full bar
      // instead of throwing. A total of 0 or less, or a negative done, goes back to the marquee.
      if (total > 0 && done >= 0) { bar.Style = ProgressBarStyle.Continuous; bar.Maximum = total; bar.Value = Math.Min(done, total); }
      else bar.Style = ProgressBarStyle.Marquee;
    }
  }
}
