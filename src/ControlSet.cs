/*
 * Keeps two kinds of key bindings as byte-sized key codes and moves them to and from text files
 * under Store.Dir. ControlSet holds a primary and a secondary key for each of 24 controller-style
 * actions, plus mouse settings, in a plain "name hex hex" format. ActionBindings builds its row
 * list once, from the built-in presets followed by any new actions found in an embedded catalog,
 * and keeps two key slots per row. Its Load reads "# bind" lines back and upgrades some values
 * from files tagged with older catalog markers. Its Save writes those lines plus a per-key table
 * of the game actions each key triggers, swapping the file in through a temporary copy, and
 * EnsureFile rewrites the file whenever the current marker is absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace OceanDrive
{
    // Play-time translation settings.
    // Keys are stored as Windows virtual-key codes.
    //
    // Each action stores a primary and secondary key.
    internal class ControlSet
    {
        /// <summary>
        /// Save creates Store.Dir before writing here, and Load returns the defaults when this file
        /// does not exist.
        /// </summary>
        public static readonly string FilePath =
            Path.Combine(Store.Dir, "ocean-drive-controls.txt");

        // Action ids, in menu order. Indices pair up: 2*i and 2*i+1.
        public static readonly string[] Names =
        {
            "menu", "view", "a", "b", "x", "y", "up", "down", "left", "right",
            "lb", "rb", "ls", "rs", "lt", "rt", "move_up", "move_down",
            "move_left", "move_right", "look_up", "look_down", "look_left",
            "look_right",
        };

        /// <summary>
        /// Labels[i] is the menu text for Names[i]; both arrays hold 24 entries, and Keys holds two
        /// slots for each entry.
        /// </summary>
        public static readonly string[] Labels =
        {
            "Pause (Menu)", "Map (View)", "Jump / handbrake (A)",
            "Crouch (B)", "Melee (X)", "Interact / vehicle (Y)", "D-pad up",
            "D-pad down", "D-pad left", "D-pad right", "Weapon wheel (LB)",
            "Cover (RB)", "Sprint (LS)", "Look behind (RS)",
            "Aim / brake (LT)", "Shoot / accelerate (RT)",
            "Forward / accelerate", "Back / reverse", "Move / steer left",
            "Move / steer right", "Look up", "Look down", "Look left",
            "Look right",
        };

        /// <summary>
        /// Laid out like Keys: entries 2*i and 2*i+1 are the primary and secondary default for
        /// Names[i], 48 in all. For example, "a" (i = 2) gets 13 and 32, which KeyName shows as
        /// "Enter" and "Space"; a 0 means no key and shows as "-".
        /// </summary>
        private static readonly int[] Defaults =
        {
            27, 0, 77, 0, 13, 32, 17, 8, 88, 0, 70, 0, 38, 0, 40, 0, 37, 0,
            39, 0, 4, 9, 81, 0, 16, 5, 72, 0, 90, 2, 67, 1, 87, 0, 83, 0,
            65, 0, 68, 0, 73, 0, 75, 0, 74, 0, 76, 0,
        };

        /// <summary>
        /// Sized to 2 * Names.Length; Load writes only values masked into 0–255 here.
        /// </summary>
        public readonly int[] Keys = new int[48];   // primary, secondary
        public bool Mouse = true;
        public double Sensitivity = 2.5;
        public bool InvertY;
        public double Deadzone = 0.2;

        /// <summary>
        /// Starting from Reset means every field has a value even when Load finds no file or skips
        /// lines.
        /// </summary>
        public ControlSet()
        {
            Reset();
        }

        public void Reset()
        {
            // Copies into the existing array, since the readonly Keys field cannot be reassigned.
            Array.Copy(Defaults, Keys, Keys.Length);
            Mouse = true;
            Sensitivity = 2.5;
            InvertY = false;
            Deadzone = 0.2;
        }

        public static ControlSet Load()
        {
            // Lines are applied on top of the defaults, so a missing or skipped line leaves that
            // setting at its default, and a repeated name lets the last line win.
            ControlSet s = new ControlSet();
            if (!File.Exists(FilePath)) return s;
            // ReadAllLines runs before any line is applied, so an IOException while reading leaves
            // the defaults in place.
            try
            {
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    // Fields are split on runs of spaces or tabs, so "a  0D\t20" gives three
                    // fields.
                    string[] f = line.Split(new[] { ' ', '\t' },
                                            StringSplitOptions.RemoveEmptyEntries);
                    // A lone name with no value is ignored, so "a" by itself does not clear a
                    // binding.
                    if (f.Length < 2) continue;
                    if (f[0] == "mouse")
                    {
                        // Any value other than exactly "0" turns the mouse on, while invert_y
                        // below needs exactly "1" to turn on.
                        s.Mouse = f[1] != "0";
                        continue;
                    }
                    if (f[0] == "invert_y") { s.InvertY = f[1] == "1"; continue; }
                    double v;
                    // Sensitivity must parse in invariant culture (a dot as the decimal point) and
                    // be finite. It is then clamped, so "50" becomes 20 and "0" becomes 0.1, and a
                    // bad value keeps the default.
                    if (f[0] == "sensitivity" &&
                        double.TryParse(f[1], NumberStyles.Float,
                                        CultureInfo.InvariantCulture, out v) &&
                        !double.IsNaN(v) && !double.IsInfinity(v))
                    {
                        s.Sensitivity = Math.Max(0.1, Math.Min(20.0, v));
                        continue;
                    }
                    if (f[0] == "deadzone" &&
                        double.TryParse(f[1], NumberStyles.Float,
                                        CultureInfo.InvariantCulture, out v))
                    {
                        s.Deadzone = v;
                        continue;
                    }
                    // Any first field that is neither a setting nor an action id in Names is
                    // skipped.
                    int id = Array.IndexOf(Names, f[0]);
                    if (id < 0) continue;
                    // A missing second key reads as 0: "a 0D" sets Keys[4] to 0x0D and Keys[5] to
                    // 0.
                    for (int half = 0; half < 2; half++)
                    {
                        int key = 0;
                        // Keys are hex without a prefix; a value that fails to parse leaves key at
                        // 0, since TryParse sets its out value to 0 on failure.
                        if (half + 1 < f.Length)
                            int.TryParse(f[half + 1], NumberStyles.HexNumber,
                                         CultureInfo.InvariantCulture, out key);
                        // Masking keeps only the low byte, so "1FF" (511) is stored as 0xFF (255).
                        s.Keys[2 * id + half] = key & 255;
                    }
                }
            }
            catch (IOException) { }
            return s;
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            // Lines go out in Names order as "name PP SS" with two uppercase hex digits, such as
            // "a 0D 20", which Load reads back with HexNumber.
            for (int i = 0; i < Names.Length; i++)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0} {1:X2} {2:X2}\n",
                                Names[i], Keys[2 * i], Keys[2 * i + 1]);
            }
            // Booleans are written as 1 or 0 to match Load's tests, and the two doubles with at
            // most two decimals in invariant culture, so 2.5 is written "2.5".
            sb.AppendFormat(CultureInfo.InvariantCulture,
                            "mouse {0}\nsensitivity {1:0.##}\n" +
                            "invert_y {2}\ndeadzone {3:0.##}\n",
                            Mouse ? 1 : 0, Sensitivity,
                            InvertY ? 1 : 0, Deadzone);
            try
            {
                // The directory is created first so the write does not fail on a first save; an
                // IOException from either call is swallowed and the settings are simply not
                // written.
                Directory.CreateDirectory(Store.Dir);
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Turns a stored key code into display text: named cases first, then ranges, then the
        /// Windows Forms Keys enum name.
        /// </summary>
        public static string KeyName(int vk)
        {
            switch (vk)
            {
            // 0 is the empty slot that Load and Defaults use for "no key".
            case 0: return "-";
            case 1: return "Mouse left";
            case 2: return "Mouse right";
            case 4: return "Mouse middle";
            case 5: return "Mouse 4 (Back)";
            case 6: return "Mouse 5 (Forward)";
            case 8: return "Backspace";
            case 9: return "Tab";
            case 13: return "Enter";
            case 16: return "Shift";
            case 17: return "Ctrl";
            case 18: return "Alt";
            case 20: return "Caps Lock";
            case 27: return "Esc";
            case 32: return "Space";
            case 33: return "Page Up";
            case 34: return "Page Down";
            case 35: return "End";
            case 36: return "Home";
            case 37: return "Left";
            case 38: return "Up";
            case 39: return "Right";
            case 40: return "Down";
            case 45: return "Insert";
            case 46: return "Delete";
            }
            // Digit and letter key codes equal their ASCII codes, so 65 displays as "A".
            if ((vk >= '0' && vk <= '9') || (vk >= 'A' && vk <= 'Z'))
                return ((char)vk).ToString();
            if (vk >= 96 && vk <= 105) return "Num " + (vk - 96); // numberpad
            if (vk >= 112 && vk <= 135) return "F" + (vk - 111);  // F1..F24
            // Any other code uses the enum's name; a code with no enum member prints as its
            // number, as Enum.ToString does.
            return ((System.Windows.Forms.Keys)vk).ToString();
        }
    }

    /// <summary>
    /// Game-action bindings: Rows is fixed at type initialization, and each instance keeps two key
    /// slots per row in Keys, index 2*i for the primary and 2*i+1 for the secondary.
    /// </summary>
    internal class ActionBindings
    {
        /// <summary>
        /// Written into every saved file's header; Load and EnsureFile compare whole lines against
        /// it to tell whether a file was written for the current catalog.
        /// </summary>
        private const string DefaultCatalog = "# default-catalog 6";

        public static readonly string[] Groups = { "On foot", "Driving", "Flying", "Menus" };

        /// <summary>
        /// One bindable row. Actions lists game action names separated by commas; text after a "|"
        /// goes to the navigation half of a key's line in Serialize, and a trailing "+" or "-"
        /// selects an axis half. Prompt, when not empty, names a ControlSet action id whose key is
        /// written as a "# prompt" line.
        /// </summary>
        internal class Binding
        {
            public readonly string Id, Label, Actions, Prompt;
            public readonly int Group, Primary, Secondary;
            public Binding(int group, string id, string label,
                           int primary, int secondary, string actions, string prompt = "")
            {
                Id = id; Label = label; Group = group;
                Primary = primary; Secondary = secondary; Actions = actions; Prompt = prompt;
            }
        }

        /// <summary>
        /// Built-in rows that come first in Rows, each with default primary and secondary keys;
        /// catalog actions already named here are not added again.
        /// </summary>
        private static readonly Binding[] Presets =
        {
            new Binding(2, "pitch_up", "Pitch nose up", 98, 0,
                "INPUT_VEH_FLY_PITCH_UP_ONLY,INPUT_VEH_PLANE_PITCH_UP_ONLY," +
                "INPUT_VEH_FLY_PITCH_UD+,INPUT_VEH_PLANE_PITCH_UD+"),
            new Binding(2, "pitch_down", "Pitch nose down", 104, 0,
                "INPUT_VEH_FLY_PITCH_DOWN_ONLY,INPUT_VEH_PLANE_PITCH_DOWN_ONLY," +
                "INPUT_VEH_FLY_PITCH_UD-,INPUT_VEH_PLANE_PITCH_UD-"),
            new Binding(2, "roll_left", "Roll left", 65, 0,
                "INPUT_VEH_FLY_ROLL_LEFT_ONLY,INPUT_VEH_PLANE_ROLL_LEFT_ONLY," +
                "INPUT_VEH_FLY_ROLL_LR-,INPUT_VEH_PLANE_ROLL_LR-"),
            new Binding(2, "roll_right", "Roll right", 68, 0,
                "INPUT_VEH_FLY_ROLL_RIGHT_ONLY,INPUT_VEH_PLANE_ROLL_RIGHT_ONLY," +
                "INPUT_VEH_FLY_ROLL_LR+,INPUT_VEH_PLANE_ROLL_LR+"),
            new Binding(2, "yaw_left", "Yaw left (rudder)", 100, 0,
                "INPUT_VEH_FLY_YAW_LEFT,INPUT_VEH_PLANE_YAW_LEFT"),
            new Binding(2, "yaw_right", "Yaw right (rudder)", 102, 0,
                "INPUT_VEH_FLY_YAW_RIGHT,INPUT_VEH_PLANE_YAW_RIGHT"),
            new Binding(2, "throttle_up", "Increase throttle", 87, 0,
                "INPUT_VEH_PLANE_THROTTLE_UP,INPUT_VEH_FLY_THROTTLE_UP"),
            new Binding(2, "throttle_down", "Decrease throttle", 83, 0,
                "INPUT_VEH_PLANE_THROTTLE_DOWN,INPUT_VEH_FLY_THROTTLE_DOWN"),
            new Binding(2, "fly_attack", "Aircraft fire", 1, 0,
                "INPUT_VEH_PLANE_ATTACK"),
            new Binding(2, "vertical_flight", "Vertical flight mode", 69, 0,
                "INPUT_VEH_FLY_VERTICAL_FLIGHT_MODE"),
            new Binding(1, "accelerate", "Accelerate", 87, 0,
                "INPUT_VEH_CAR_ACCELERATE,INPUT_VEH_BOAT_ACCELERATE," +
                "INPUT_VEH_ACCELERATE,INPUT_VEH_PUSHBIKE_PEDAL_ALT"),
            new Binding(1, "brake", "Brake / reverse", 83, 0,
                "INPUT_VEH_CAR_BRAKE,INPUT_VEH_BOAT_BRAKE,INPUT_VEH_BRAKE," +
                "INPUT_VEH_PUSHBIKE_REAR_BRAKE"),
            new Binding(1, "steer_left", "Steer left", 65, 0,
                "INPUT_VEH_CAR_TURN_LEFT_ONLY,INPUT_VEH_BOAT_TURN_LEFT_ONLY," +
                "INPUT_VEH_MOVE_LEFT_ONLY,INPUT_VEH_CAR_TURN_LR-," +
                "INPUT_VEH_BOAT_TURN_LR-,INPUT_VEH_MOVE_LR-"),
            new Binding(1, "steer_right", "Steer right", 68, 0,
                "INPUT_VEH_CAR_TURN_RIGHT_ONLY,INPUT_VEH_BOAT_TURN_RIGHT_ONLY," +
                "INPUT_VEH_MOVE_RIGHT_ONLY,INPUT_VEH_CAR_TURN_LR+," +
                "INPUT_VEH_BOAT_TURN_LR+,INPUT_VEH_MOVE_LR+"),
            new Binding(1, "handbrake", "Handbrake", 32, 0,
                "INPUT_VEH_HANDBRAKE,INPUT_VEH_JUMP"),
            new Binding(1, "exit", "Exit vehicle", 70, 0,
                "INPUT_VEH_EXIT"),
            new Binding(1, "vehicle_attack", "Drive-by fire", 1, 0,
                "INPUT_VEH_CAR_ATTACK,INPUT_VEH_BOAT_ATTACK,INPUT_VEH_ATTACK," +
                "INPUT_VEH_PASSENGER_ATTACK"),
            new Binding(1, "vehicle_aim", "Aim from vehicle", 2, 0,
                "INPUT_VEH_CAR_AIM,INPUT_VEH_BOAT_AIM,INPUT_VEH_PLANE_AIM," +
                "INPUT_VEH_AIM,INPUT_VEH_PASSENGER_AIM"),
            new Binding(1, "horn", "Horn", 69, 0, "INPUT_VEH_HORN"),
            new Binding(1, "radio", "Radio", 81, 0, "INPUT_VEH_NEXT_RADIO"),
            // On foot (group 0)
            new Binding(0, "forward", "Walk forward", 87, 0,
                "INPUT_MOVE_UP_ONLY,INPUT_PARACHUTE_PITCH_UP_ONLY," +
                "INPUT_SCRIPT_PAD_UP", "move_up"),
            new Binding(0, "back", "Walk backward", 83, 0,
                "INPUT_MOVE_DOWN_ONLY,INPUT_PARACHUTE_PITCH_DOWN_ONLY," +
                "INPUT_SCRIPT_PAD_DOWN", "move_down"),
            new Binding(0, "left", "Move left", 65, 0,
                "INPUT_MOVE_LEFT_ONLY,INPUT_PARACHUTE_TURN_LEFT_ONLY," +
                "INPUT_SCRIPT_PAD_LEFT", "move_left"),
            new Binding(0, "right", "Move right", 68, 0,
                "INPUT_MOVE_RIGHT_ONLY,INPUT_PARACHUTE_TURN_RIGHT_ONLY," +
                "INPUT_SCRIPT_PAD_RIGHT", "move_right"),
            new Binding(0, "enter", "Enter vehicle / interact", 70, 0,
                "INPUT_ENTER,INPUT_PARACHUTE_DEPLOY,INPUT_PARACHUTE_DETACH",
                "y"),
            new Binding(0, "jump", "Jump", 32, 0,
                "INPUT_JUMP,INPUT_DIVE,INPUT_MELEE_BLOCK", "a"),
            new Binding(0, "sprint", "Sprint", 16, 5,
                "INPUT_SPRINT,INPUT_VEH_PUSHBIKE_SPRINT_ALT", "ls"),
            new Binding(0, "melee", "Melee / use (X)", 1, 88,
                "INPUT_MELEE_ATTACK_LIGHT,INPUT_MELEE_ATTACK,INPUT_MELEE_GRAPPLE",
                "x"),
            new Binding(0, "fire", "Fire weapon", 1, 67,
                "INPUT_ATTACK,INPUT_SKIP_CUTSCENE", "rt"),
            new Binding(0, "aim", "Aim weapon", 2, 0,
                "INPUT_AIM,INPUT_MELEE_STRAFE", "lt"),
            new Binding(0, "wheel", "Weapon wheel", 4, 9,
                "INPUT_OPEN_WHEEL_MENU,INPUT_VEH_SELECT_NEXT_WEAPON", "lb"),
            new Binding(0, "cover", "Take cover", 81, 0,
                "INPUT_COVER,INPUT_COVER_AIM,INPUT_CONTEXT_SECONDARY", "rb"),
            new Binding(0, "duck", "Crouch", 17, 0,
                "INPUT_DUCK,INPUT_VEH_DUCK"),
            new Binding(0, "reload", "Reload", 82, 0,
                "INPUT_RELOAD,INPUT_VEH_RELOAD"),
            new Binding(0, "context", "Context action", 69, 0,
                "INPUT_CONTEXT,INPUT_TALK"),
            new Binding(0, "phone", "Phone", 38, 0, "INPUT_PHONE", "up"),
            new Binding(0, "look_behind", "Look behind", 72, 0,
                "INPUT_LOOK_BEHIND,INPUT_FOCUS_CAM_HOLD", "rs"),
            // Game menus (group 3)
            new Binding(3, "pause", "Pause", 27, 0,
                "INPUT_FRONTEND_PAUSE | INPUT_MAP_MENU_CANCEL," +
                "INPUT_GAME_MENU_CANCEL,INPUT_FRONTEND_CANCEL,INPUT_FRONTEND_PAUSE",
                "menu"),
            new Binding(3, "map", "Open map", 77, 0,
                "INPUT_MAP,INPUT_FRONTEND_SELECT | INPUT_MAP_MENU_CANCEL," +
                "INPUT_GAME_MENU_CANCEL", "view"),
            new Binding(3, "accept", "Accept / skip cutscene", 13, 32,
                "INPUT_SKIP_CUTSCENE,INPUT_FRONTEND_ACCEPT | INPUT_MAP_MENU_ACCEPT," +
                "INPUT_GAME_MENU_ACCEPT,INPUT_FRONTEND_ACCEPT"),
            new Binding(3, "cancel", "Back", 8, 2,
                " | INPUT_MAP_MENU_CANCEL,INPUT_GAME_MENU_CANCEL,INPUT_FRONTEND_CANCEL"),
            new Binding(3, "up", "Navigate up", 38, 87,
                " | INPUT_FRONTEND_MAP_MOVE_UD-,INPUT_GAME_MENU_STICK_UP," +
                "INPUT_GAME_MENU_UP,INPUT_FRONTEND_UP"),
            new Binding(3, "down", "Navigate down", 40, 83,
                " | INPUT_FRONTEND_MAP_MOVE_UD+,INPUT_GAME_MENU_STICK_DOWN," +
                "INPUT_GAME_MENU_DOWN,INPUT_FRONTEND_DOWN"),
            new Binding(3, "menu_left", "Navigate left", 37, 65,
                " | INPUT_FRONTEND_MAP_MOVE_LR-,INPUT_GAME_MENU_STICK_LEFT," +
                "INPUT_GAME_MENU_LEFT,INPUT_FRONTEND_LEFT"),
            new Binding(3, "menu_right", "Navigate right", 39, 68,
                " | INPUT_FRONTEND_MAP_MOVE_LR+,INPUT_GAME_MENU_STICK_RIGHT," +
                "INPUT_GAME_MENU_RIGHT,INPUT_FRONTEND_RIGHT"),
            new Binding(3, "prev_tab", "Previous tab", 81, 0,
                " | INPUT_GAME_MENU_TAB_LEFT,INPUT_FRONTEND_LB"),
            new Binding(3, "next_tab", "Next tab", 69, 0,
                " | INPUT_GAME_MENU_TAB_RIGHT,INPUT_FRONTEND_RB"),
            new Binding(3, "options", "Menu options", 82, 0,
                " | INPUT_MAP_MENU_OPTION,INPUT_GAME_MENU_OPTION,INPUT_FRONTEND_X"),
            // Phone menu (group 4)
            new Binding(4, "phone_back", "Phone back / close", 8, 0,
                " | INPUT_GAME_MENU_CANCEL,INPUT_FRONTEND_CANCEL", "b"),
            new Binding(4, "phone_up", "Phone navigate up", 38, 0, ""),
            new Binding(4, "phone_down", "Phone navigate down", 40, 0, "", "down"),
            new Binding(4, "phone_left", "Phone navigate left", 37, 0, "", "left"),
            new Binding(4, "phone_right", "Phone navigate right", 39, 0, "", "right"),
            // Sniper scope (group 4)
            new Binding(4, "sniper_zoom_in", "Sniper zoom in", 33, 0,
                "INPUT_SNIPER_ZOOM-,INPUT_SNIPER_ZOOM_IN_ONLY," +
                "INPUT_SNIPER_ZOOM_IN_SECONDARY"),
            new Binding(4, "sniper_zoom_out", "Sniper zoom out", 34, 0,
                "INPUT_SNIPER_ZOOM+,INPUT_SNIPER_ZOOM_OUT_ONLY," +
                "INPUT_SNIPER_ZOOM_OUT_SECONDARY"),
            new Binding(4, "reveal_hud", "Reveal HUD / expand radar", 90, 0,
                "INPUT_REVEAL_HUD,INPUT_SELECT_RADAR_MODE"),
            new Binding(4, "item_wheel", "Select item wheel", 86, 0,
                "INPUT_SELECT_ITEM_WHEEL"),
            new Binding(4, "emote_wheel", "Open emote wheel", 71, 0,
                "INPUT_OPEN_EMOTE_WHEEL"),
            new Binding(4, "headlights", "Vehicle headlights", 76, 0,
                "INPUT_VEH_HEADLIGHT,INPUT_VEH_HEADLIGHT_NEXT"),
        };

        private static Binding[] WithActionCatalog()
        {
            // Presets come first, so their order and indexes in Rows stay fixed ahead of the
            // catalog rows.
            List<Binding> rows = new List<Binding>(Presets);
            // Collects base action names from every preset, splitting on both separators and
            // stripping axis signs, so "INPUT_VEH_MOVE_LR-" marks "INPUT_VEH_MOVE_LR" as present.
            HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
            foreach (Binding p in Presets)
                foreach (string a in p.Actions.Split(',', '|'))
                    known.Add(a.Trim().TrimEnd('+', '-'));

            // The catalog is the embedded resource "OceanDrive.ActionCatalog"; each used line is
            // "INPUT_NAME TYPE COUNT" separated by single spaces, and lines not starting with
            // "INPUT_" are skipped.
            using (StreamReader catalog = new StreamReader(
                typeof(ActionBindings).Assembly.GetManifestResourceStream("OceanDrive.ActionCatalog")))
            {
                string line;
                while ((line = catalog.ReadLine()) != null)
                {
                    if (!line.StartsWith("INPUT_", StringComparison.Ordinal)) continue;
                    string[] fields = line.Split(' ');
                    string action = fields[0];
                    // HashSet.Add returns false for names seen before, so preset actions and
                    // repeated catalog lines add no row.
                    if (!known.Add(action)) continue;
                    // The label drops the six-character "INPUT_" prefix and title-cases the rest,
                    // so "INPUT_VEH_HORN" becomes "Veh Horn".
                    string label = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(
                        action.Substring(6).Replace('_', ' ').ToLowerInvariant());
                    // Menu actions get a leading " | " so that Serialize files them in the
                    // navigation half, with an empty gameplay half.
                    bool menu = action.StartsWith("INPUT_FRONTEND_", StringComparison.Ordinal) ||
                                action.StartsWith("INPUT_GAME_MENU_", StringComparison.Ordinal) ||
                                action.StartsWith("INPUT_MAP_MENU_", StringComparison.Ordinal);
                    string actions = menu ? " | " + action : action;
                    string type = fields[1];
                    // int.Parse throws on a bad count, and a line with fewer than three fields
                    // throws on indexing; since this runs while Rows is initialized, either error
                    // stops the type from being usable.
                    int count = int.Parse(fields[2], CultureInfo.InvariantCulture);
                    // stick halves: negative side first, then positive
                    if (count == 2) {
                        // Example: "INPUT_X LY 2" adds "INPUT_X-" labelled "... up" with key 87
                        // and "INPUT_X+" labelled "... down" with key 83, both in group 4.
                        if (type == "LX" || type == "LY" || type == "RX" || type == "RY") {
                            bool vy = type.EndsWith("Y", StringComparison.Ordinal);
                            rows.Add(new Binding(4, action + "-", label + (vy ? " up" : " left"),
                                DefaultKey(type, 1, menu), 0, actions + "-"));
                            rows.Add(new Binding(4, action + "+", label + (vy ? " down" : " right"),
                                DefaultKey(type, 0, menu), 0, actions + "+"));
                            continue;
                        }
                    }
                    // A two-way action on a non-axis type is bound on its positive side only.
                    if (count == 2)
                        actions += "+";
                    // Count is passed as the half, so a one-count LX action defaults to 65 and
                    // other counts to 68.
                    int def = action == "INPUT_LOOT3" ? 70 : DefaultKey(type, count, menu);
                    rows.Add(new Binding(4, action, label, def, 0, actions));
                }
            }
            return rows.ToArray();
        }

        /// <summary>
        /// Maps a catalog control type to a default key code; half 1 picks the negative (left or
        /// up) side of a stick axis, and menu switches A and B to 13 and 8.
        /// </summary>
        private static int DefaultKey(string pad, int half, bool menu)
        {
            switch (pad)
            {
            case "A": return menu ? 13 : 32;
            case "B": return menu ? 8 : 17;
            case "X": return 88;
            case "Y": return 70;
            case "LB": return 9;
            case "RB": return 81;
            case "LT": return 2;
            case "RT": return 1;
            case "L3": return 16;
            case "R3": return 72;
            case "DUp": return 38;
            case "DDown": return 40;
            case "DLeft": return 37;
            case "DRight": return 39;
            case "Menu": return 27;
            case "View": return 77;
            case "LX": return half == 1 ? 65 : 68;
            case "LY": return half == 1 ? 87 : 83;
            case "RX": return half == 1 ? 74 : 76;
            case "RY": return half == 1 ? 73 : 75;
            }
            // An unknown type throws, which aborts building Rows.
            throw new InvalidDataException("Unknown stock control " + pad);
        }

        public static readonly string FilePath =
            Path.Combine(Store.Dir, "ocean-drive-action-bindings.txt");
        /// <summary>
        /// Must stay below Presets: static field initializers run in text order, and
        /// WithActionCatalog reads Presets.
        /// </summary>
        public static readonly Binding[] Rows = WithActionCatalog();
        public readonly int[] Keys = new int[Rows.Length * 2];
        public ActionBindings() { Reset(); }

        public void Reset()
        {
            // Defaults come from each row's Primary and Secondary, so Keys lines up with Rows by
            // index.
            for (int i = 0; i < Rows.Length; i++)
            {
                Keys[2 * i] = Rows[i].Primary;
                Keys[2 * i + 1] = Rows[i].Secondary;
            }
        }

        public static ActionBindings Load()
        {
            // A missing file yields defaults without creating the file; EnsureFile does that
            // writing.
            if (!File.Exists(FilePath)) return new ActionBindings();
            return Load(File.ReadAllLines(FilePath));
        }

        private static ActionBindings Load(string[] lines)
        {
            ActionBindings b = new ActionBindings();
            // Markers are matched as whole lines. previousCatalog is true only when none of
            // markers 3, 4, 5 or the current one appears, as in a file with no marker line.
            bool current = Array.IndexOf(lines, DefaultCatalog) >= 0;
            bool oldCatalog = Array.IndexOf(lines, "# default-catalog 5") >= 0;
            bool previousCatalog = !current && !oldCatalog &&
                Array.IndexOf(lines, "# default-catalog 3") < 0 &&
                Array.IndexOf(lines, "# default-catalog 4") < 0;
            foreach (string line in lines)
            {
                // Only "# bind id PP SS" lines are read; the key table lines that Serialize writes
                // after them are ignored.
                if (!line.StartsWith("# bind ", StringComparison.Ordinal)) continue;
                string[] parts = line.Substring(7).Split(' ');
                if (parts.Length != 3) continue;
                int i = Array.FindIndex(Rows, r => r.Id == parts[0]);
                byte primary, secondary;
                // byte.TryParse with HexNumber rejects values over FF, such as "100"; a skipped
                // line leaves that row at the defaults set by the constructor.
                if (i < 0 || !byte.TryParse(parts[1], NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out primary) ||
                    !byte.TryParse(parts[2], NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out secondary)) continue;
                // From a file with marker 5 and not the current one, a melee row saved as 58 and
                // 00 hex (88 and 0) is replaced by both current defaults, 1 and 88.
                bool melee = !current && oldCatalog && parts[0] == "melee" &&
                    primary == 88 && secondary == 0;
                // From a file with no recognized marker, an INPUT_LOOT3 row saved as 20 and 00 hex
                // gets its primary reset to the row default, while the secondary stays 0.
                bool loot = previousCatalog && parts[0] == "INPUT_LOOT3" &&
                    primary == 32 && secondary == 0;
                b.Keys[i * 2] = melee || loot ? Rows[i].Primary : primary;
                b.Keys[i * 2 + 1] = melee ? Rows[i].Secondary : secondary;
            }
            return b;
        }
        public static void EnsureFile()
        {
            // A missing file is written with defaults.
            if (!File.Exists(FilePath)) { new ActionBindings().Save(); return; }
            string[] lines = File.ReadAllLines(FilePath);
            // A file without the current marker is read through Load, which applies the upgrades,
            // then saved, which adds the marker, so later calls leave it alone.
            if (Array.IndexOf(lines, DefaultCatalog) < 0)
                Load(lines).Save();
        }

        /// <summary>
        /// Builds the whole file text: the header, the "# bind" and "# prompt" lines per row in
        /// Rows order, then one table line per key code.
        /// </summary>
        private string Serialize()
        {
            StringBuilder sb = new StringBuilder(
                "# Ocean Drive game action bindings\n" + DefaultCatalog + "\n");
            // Indexed by key code, so every value in Keys must be 0–255; Load and the presets keep
            // them in that range.
            List<string>[] mappings = new List<string>[256];
            List<string>[] navigation = new List<string>[256];
            for (int i = 0; i < Rows.Length; i++)
            {
                Binding b = Rows[i];
                int primary = Keys[2 * i], secondary = Keys[2 * i + 1];
                // A row is written when either its current or its default keys are non-zero. A
                // cleared row is saved as 00 00 and reloads as cleared, while a row that is 0/0
                // both ways is left out and loads as its 0/0 default.
                if (primary != 0 || secondary != 0 || b.Primary != 0 || b.Secondary != 0)
                    sb.AppendFormat(CultureInfo.InvariantCulture, "# bind {0} {1:X2} {2:X2}\n",
                        b.Id, primary, secondary);
                // The prompt uses the primary key, falling back to the secondary when the primary
                // is 0.
                if (b.Prompt.Length > 0)
                    sb.AppendFormat(CultureInfo.InvariantCulture, "# prompt {0} {1:X2}\n",
                        b.Prompt, primary != 0 ? primary : secondary);
                // pair[0] is the gameplay part and pair[1], when present, the navigation part.
                string[] pair = b.Actions.Split('|');
                // Scope prefix: flying rows get "fly", the listed driving and on-foot rows get
                // "drive" or "foot", and other rows get none.
                string scope = b.Group == 2 ? "fly" : "";
                switch (b.Id) {
                case "accelerate": case "brake": case "steer_left":
                case "steer_right": case "handbrake":
                    scope = "drive"; break;
                case "forward": case "back": case "left":
                case "right": case "enter": case "jump":
                    scope = "foot"; break;
                }
                // Every comma-separated name gets the prefix: "INPUT_VEH_HANDBRAKE,INPUT_VEH_JUMP"
                // with scope "drive" becomes "drive:INPUT_VEH_HANDBRAKE,drive:INPUT_VEH_JUMP".
                string tagged = scope.Length == 0 ? pair[0]
                    : scope + ":" + pair[0].Replace(",", "," + scope + ":");
                Add(mappings, primary, tagged);
                // The equality test keeps a row bound to the same key twice from listing its
                // actions twice under that key.
                if (secondary != primary) Add(mappings, secondary, tagged);
                if (pair.Length > 1) {
                    Add(navigation, primary, pair[1]);
                    if (secondary != primary) Add(navigation, secondary, pair[1]);
                }
            }
            // Key 1 gets the three menu accept actions in its navigation half, after any from
            // rows.
            Add(navigation, 1, "INPUT_MAP_MENU_ACCEPT,INPUT_GAME_MENU_ACCEPT,INPUT_FRONTEND_ACCEPT");
            // Key 0 is skipped because it means unbound, and keys with nothing in either table
            // write no line.
            for (int key = 1; key < 256; key++)
            {
                if (mappings[key] == null && navigation[key] == null) continue;
                // Each line is "KK = gameplay | navigation", with each list joined by commas in
                // Rows order; either side may be empty.
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0:X2} = {1} | {2}\n",
                    key,
                    mappings[key] == null ? "" : string.Join(",", mappings[key].ToArray()),
                    navigation[key] == null ? "" : string.Join(",", navigation[key].ToArray()));
            }
            return sb.ToString();
        }

        public void Save()
        {
            Directory.CreateDirectory(Store.Dir);
            // A uniquely named temporary file beside the target, so the old file is replaced only
            // once the new text has been fully written.
            string next = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally block removes the temporary file if a write, replace or move failed and
            // left it behind.
            try
            {
                File.WriteAllText(next, Serialize());
                // File.Replace swaps the temporary file in over an existing file with no backup
                // kept, and Move is used when there is nothing to replace; unlike ControlSet.Save,
                // exceptions here reach the caller.
                if (File.Exists(FilePath)) File.Replace(next, FilePath, null);
                else File.Move(next, FilePath);
            }
            finally { if (File.Exists(next)) File.Delete(next); }
        }

        /// <summary>
        /// Adds actions under a key and creates that key's list on first use. Key 0 and blank text,
        /// such as the " " before a leading "|", are skipped, and the stored text is trimmed.
        /// </summary>
        private static void Add(List<string>[] table, int key, string actions)
        {
            if (key == 0 || actions.Trim().Length == 0) return;
            if (table[key] == null) table[key] = new List<string>();
            table[key].Add(actions.Trim());
        }
    }
}
