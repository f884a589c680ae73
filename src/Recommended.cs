using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace OceanDrive {
  /// <summary>
  /// Reads the monitor mode, the card series and the scheduling flag, then turns them into option
  /// picks and a confirmation window.
  /// </summary>
  static class Recommended {
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettingsW(string device, int mode, ref DevMode dm);
    // The mode the monitor is showing.
    public static void Monitor(out int width, out int height, out int hz) {
      // Zero means not found: the values stay 0 when the call fails or throws, and For shows "not
      // found" for them.
      width = height = hz = 0;
      try {
        var dm = new DevMode();
        // The API reads this size field to learn which DEVMODE layout it was given, so it is set
        // before the call.
        dm.Size = (short)Marshal.SizeOf(typeof(DevMode));
        // -1 asks for the mode in use now; a null device name means the current display device.
        if (EnumDisplaySettingsW(null, -1, ref dm)) {
          width = dm.PelsWidth; height = dm.PelsHeight; hz = dm.DisplayFrequency;
        }
      } catch (Exception) { }
    }
    // The RTX series number (4070, 5070 ...), or 0 when not RTX.
    static int RtxSeries(Card card) {
      if (!card.Nvidia) return 0;
      // The first two digits of the four-digit model: "RTX 4070 SUPER" gives 40, "RTX 3060" gives
      // 30. The match is case-sensitive.
      Match m = Regex.Match(card.Name, @"RTX\s*(\d\d)\d\d");
      return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }
    // Hardware accelerated GPU scheduling: 1 on, 0 off, -1 unknown.
    static int GpuScheduling() {
      try {
        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers")) {
          object v = key == null ? null : key.GetValue("HwSchMode");
          // Only a stored 2 counts as on; any other value counts as off, and a missing key or
          // value as unknown.
          return v == null ? -1 : (Convert.ToInt32(v) == 2 ? 1 : 0);
        }
      } catch (Exception) { return -1; }
    }
    // The picks for this PC, as game option values, from rules that never
    // surprise: the card's memory (from the VRAM check), the monitor, DLSS and
    // the frame rate for the RAM and the processor. Measured on one PC (RTX
    // 4070 SUPER 12 GB, 1440p screen): the rules follow the same lines there.
    public static List<KeyValuePair<string, string>> For(Store store, Card card, out string found, List<string> notes) {
      int w, h, hz;
      Monitor(out w, out h, out hz);
      double ram = MemoryCheck.RamGb();
      int threads = Environment.ProcessorCount;
      // A frequency of 0 or 1 stands for the hardware default, so no rate is shown for it. RAM is
      // rounded up: 31.9 GB shows as 32 GB.
      found = string.Format(
        "Graphics card: {0}\nMonitor: {1}\nRAM: {2}\nProcessor: {3} threads",
        card.Gb > 0 ? string.Format("{0}, {1:0.#} GB", card.Name, card.Gb) : "not found",
        w > 0 ? string.Format("{0} x {1}{2}", w, h, hz > 1 ? ", " + hz + " Hz" : "") : "not found",
        ram > 0 ? string.Format("{0:0} GB", Math.Ceiling(ram)) : "not found",
        threads);
      var pick = new List<KeyValuePair<string, string>>();

      // Resolution, decided once from the card memory and the monitor:
      // below 10 GB, 1080p; with 16 GB or more and a 4K monitor, the 4K
      // output; otherwise 1440p, which the renderer scales to the monitor.
      string res = store.Get("resolution", "1080");
      // With no card memory found, res keeps the stored value, so the pick writes back what is
      // already there.
      if (card.Gb <= 0) notes.Add("No graphics card was found: the resolution is left as it is.");
      else if (card.Gb < 10) {
        res = "1080";
        notes.Add(string.Format("{0:0} GB of card memory: the Series S profile (1080p inside), the lightest on memory. Close other programs that use the graphics card.", card.Gb));
      } else if (card.Gb >= 15.5 && h >= 2160) {
        res = "4k";
        notes.Add("4K monitor and 16 GB or more of card memory: 4K output. Not tested on the development PC, which has a 1440p monitor.");
      } else {
        res = "1440";
        if (h > 0 && h < 1440) notes.Add(string.Format("The monitor is {0} x {1}: the 1440p picture is scaled to it.", w, h));
        else if (h >= 2160) notes.Add("4K monitor, but under 16 GB of card memory: 1440p, scaled to the monitor.");
      }
      pick.Add(new KeyValuePair<string, string>("resolution", res));

      bool dlss = Settings.DlssUsable(store, card);
      int series = RtxSeries(card);
      bool gen = false;
      if (dlss) {
        // Lighter DLSS setting on a light profile, to catch up; more headroom
        // for Quality by hand when the card memory is plentiful.
        string mode = card.Gb > 0 && card.Gb < 10 ? "performance"
          : card.Gb >= 19.5 ? (res == "4k" ? "balanced" : "quality")
          : (res == "4k" ? "performance" : "balanced");
        pick.Add(new KeyValuePair<string, string>("dlss", mode));
        if (series >= 40) notes.Add("Frame Generation is left off: on the tested PC it dropped the game to 14 fps and smeared the interface. It can still be turned on by hand.");
        // framegen is always picked together with dlss, so approving writes over a value that was
        // set by hand.
        pick.Add(new KeyValuePair<string, string>("framegen", gen ? "1" : "0"));
      } else if (card.Nvidia && series >= 20 && Settings.StreamlineDir(store).Length == 0)
        notes.Add("DLSS is not set up: choose the Streamline folder above, then press this button again.");
      // The frame rate: 30, steady. 60 gives more frames in light scenes,
      // but busy city scenes fall to 20-30, so the rate swings.
      pick.Add(new KeyValuePair<string, string>("fps", "title"));
      if (ram >= 30 && threads >= 12)
        notes.Add("Frame rate 30, steady. 60 can be chosen by hand: more frames in light scenes (about 39 fps tested), busy city scenes stay near 20-30, so the rate swings.");
      else notes.Add("Frame rate 30, steady (60 also needs 30 GB of RAM and 12 processor threads or more).");

      // The texture budget estimate and the streaming pool settings.
      pick.Add(new KeyValuePair<string, string>("vram", "auto"));
      pick.Add(new KeyValuePair<string, string>("textures", "auto"));
      pick.Add(new KeyValuePair<string, string>("ambient", "0.8"));
      pick.Add(new KeyValuePair<string, string>("water", "light"));
      if (card.Amd) notes.Add("AMD card: no DLSS; the game's own FidelityFX upscaling is used. AMD FSR 3 frame generation can be turned on by hand (smoother, some artefacts in rain and on edges).");
      if (gen) notes.Add("Frame rate 30 with Frame Generation: 60 frames a second are shown.");
      if (ram > 0 && ram < 30)
        notes.Add(string.Format("{0:0} GB of RAM: the tested PC has 32 GB, and the game uses about 48 GB of memory in all. The page file must cover the rest (Play warns when it cannot).", ram));
      if (threads < 12)
        notes.Add(string.Format("{0} processor threads (tested: 16): the processor is the limit in busy scenes, expect under 30 fps there.", threads));
      return pick;
    }
    // The picks, as a window: everything found on this PC, then what changes
    // if yes. The quiet check shows nothing when the picks are already made.
    // Returns whether the picks were made.
    public static bool Ask(IWin32Window owner, Store store, Card card, bool quiet) {
      string found;
      var notes = new List<string>();
      List<KeyValuePair<string, string>> pick = For(store, card, out found, notes);
      var opts = Settings.Options(card);
      var body = new System.Text.StringBuilder();
      body.Append("Found on this PC\n").Append(found).Append("\n\nRecommended\n");
      int changed = 0;
      foreach (KeyValuePair<string, string> one in pick) {
        // A pick with no matching option, or with a value the option does not list, is left out of
        // the window and the count, yet it is still written on approval.
        Opt o = Array.Find(opts, delegate(Opt x) { return x.Key == one.Key; });
        if (o == null) continue;
        int want = Array.IndexOf(o.Values, one.Value), was = Array.IndexOf(o.Values, store.Get(o.Key, o.Otherwise));
        if (want < 0) continue;
        body.Append(o.Label).Append(": ").Append(o.Names[want]);
        // A stored value outside the option's list shows as "?" and counts as a change.
        if (was != want) { changed++; body.Append("   (now: ").Append(was < 0 ? "?" : o.Names[was]).Append(")"); }
        body.Append("\n");
      }
      if (notes.Count > 0) {
        body.Append("\nNotes\n");
        foreach (string n in notes) body.Append("- ").Append(n).Append("\n");
      }
      body.Append("\nMeasured on one PC (RTX 4070 SUPER 12 GB, 1440p). For other hardware these are rules, not test results.");
      // The quiet check returns without any window when nothing would change.
      if (changed == 0) {
        if (quiet) return false;
        MessageBox.Show(owner, body + "\n\nThe settings are these already.", "Recommended settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
      }
      if (MessageBox.Show(owner, body + "\n\nSet " + (changed == 1 ? "this 1 setting" : "these " + changed + " settings") + "?", "Recommended settings", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        return false;
      // Every pick is written, not only the changed ones, and then saved once.
      foreach (KeyValuePair<string, string> one in pick) store.Set(one.Key, one.Value);
      store.Save();
      return true;
    }

    // The monitor mode block from EnumDisplaySettings.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DevMode {
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
      public short SpecVersion, DriverVersion, Size, DriverExtra;
      public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
      public short Color, Duplex, YResolution, TTOption, Collate;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
      public short LogPixels;
      public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
      public int ICMMethod, ICMIntent, MediaType, DitherType, Reserved1, Reserved2;
      public int PanningWidth, PanningHeight;
    }
  }
}
