// A stand-in for victory.exe, the compatibility layer that translates the title's shaders and runs
// the title: a host program that these machines lack and that is not rebuilt. It does with the
// files it is given what the launcher reads from it: the game folder's files stand for the title's
// shaders, its cache keeps their count and the pipelines of earlier runs, and "run" opens a window
// titled after the title's file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace VictoryStub {
    static class Program {
        static readonly string Cache = Environment.GetEnvironmentVariable("VICTORY_CACHE_DIR") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "victory", "cache");

        [STAThread]
        static int Main(string[] args) {
            string command = args.Length > 0 ? args[0] : "";
            if (command == "shaders" && args.Length > 1) return Shaders(args[1]);
            if (command == "warm") return Warm();
            if (command == "run" && args.Length > 1) return Run(args[1]);
            if (command == "get-d3d12") return GetD3d12();
            Console.WriteLine("Error: usage: victory shaders FOLDER | warm --used | run EXE --console series-s|series-x --execute | get-d3d12");
            return 1;
        }

        static int Count(string name) {
            int n;
            string file = Path.Combine(Cache, name);
            return File.Exists(file) && int.TryParse(File.ReadAllText(file).Trim(), out n) ? n : 0;
        }

        static void Keep(string name, int n) {
            Directory.CreateDirectory(Cache);
            File.WriteAllText(Path.Combine(Cache, name), n.ToString());
        }

        // Each file of the game folder stands for one shader.
        static int Shaders(string folder) {
            if (!Directory.Exists(folder)) { Console.WriteLine("Error: no game folder at " + folder); return 1; }
            int n = 0;
            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)) {
                n++;
                Console.WriteLine(n + " shaders in the cache");
                Thread.Sleep(20);
            }
            Keep("shaders.txt", n);
            return 0;
        }

        // The pipelines that earlier runs used, compiled one by one.
        static int Warm() {
            int known = Count("pipelines.txt");
            Console.WriteLine(known + " pipelines known");
            for (int i = 1; i <= known; i++) {
                Thread.Sleep(150);
                Console.WriteLine(i + " of " + known + ", " + (known - i) + " to go");
            }
            return 0;
        }

        static int Run(string exe) {
            if (!File.Exists(exe)) { Console.WriteLine("Error: no title at " + exe); return 1; }
            List<string> chosen = new List<string>();
            foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
                if (entry.Key.ToString().StartsWith("VICTORY_", StringComparison.Ordinal)) chosen.Add(entry.Key + "=" + entry.Value);
            chosen.Sort(StringComparer.Ordinal);
            foreach (string line in chosen) Console.WriteLine(line);
            // The pipelines of the last run are made ready before the title's window shows; this
            // run's, one a shader, are kept for the next warm.
            int wanted = Count("pipelines.txt");
            for (int done = 0; done <= wanted; done++) Console.WriteLine("startup-pipelines " + done + " " + wanted + " " + done);
            Keep("pipelines.txt", Count("shaders.txt"));
            Form window = new Form { Text = Path.GetFileNameWithoutExtension(exe), KeyPreview = true };
            window.Controls.Add(new Label { Text = "The title runs here. F1: the launcher's settings.", AutoSize = true });
            window.KeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.KeyCode == Keys.F1 || e.KeyCode == Keys.F2) Console.WriteLine("victory-key " + e.KeyCode);
            };
            Application.Run(window);
            return 0;
        }

        // A placeholder for Microsoft's D3D12Core.dll, in the D3D12 folder beside this program.
        static int GetD3d12() {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "D3D12");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "D3D12Core.dll"), "placeholder for Microsoft's D3D12Core.dll");
            Console.WriteLine("D3D12Core.dll is in " + folder);
            return 0;
        }
    }
}
