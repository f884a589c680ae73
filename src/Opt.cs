namespace OceanDrive {
    // One option of the settings: its stored key, its label, whether it applies at once (Live),
    // its default, the stored values and the names shown for them, and its hint.
    internal class Opt {
        public readonly string Key, Label, Otherwise, Hint;
        public readonly bool Live;
        public readonly string[] Values, Names;

        public Opt(string key, string label, bool live, string otherwise, string[] values, string[] names, string hint) {
            Key = key; Label = label; Live = live; Otherwise = otherwise; Values = values; Names = names; Hint = hint;
        }
    }
}
