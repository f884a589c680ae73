using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The forms share one thread's worth of state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OceanDrive {
    static class Shared {
        // The tests' build folder, where OceanDrive.exe and victory.exe's stand-in stand side by side.
        public static readonly string Here = Path.GetDirectoryName(new Uri(typeof(Shared).Assembly.CodeBase).LocalPath);
        // A private member of the code under test, by name.
        public static T Get<T>(object owner, string name) {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }
        public static object Call(object owner, string name, params object[] args) {
            Type type = owner as Type ?? owner.GetType();
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Invoke(owner is Type ? null : owner, args);
        }
        // Each test starts from no settings, bindings or logs.
        public static void Fresh() {
            if (Directory.Exists(Store.Dir)) Directory.Delete(Store.Dir, true);
        }
        // A new folder holding the given empty files.
        public static string Folder(params string[] files) {
            string folder = Path.Combine(Path.GetTempPath(), "od-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in files) {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
                File.WriteAllText(Path.Combine(folder, file), "");
            }
            return folder;
        }
        // A game folder: game.exe and some files standing for its shaders.
        public static string GameFolder(int files) {
            string folder = Folder();
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            File.WriteAllText(Path.Combine(folder, "game.exe"), "title");
            for (int i = 0; i < files; i++) File.WriteAllText(Path.Combine(folder, "data", i + ".bin"), "shader " + i);
            return folder;
        }
        // Runs the form thread's queue until done holds or the time runs out.
        public static bool Pump(Func<bool> done, int seconds) {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            return done();
        }
    }
}
