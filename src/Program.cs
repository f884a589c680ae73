using System;
using System.Windows.Forms;

namespace OceanDrive {
    // The start: the launcher window, with visual styles on.
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args));
        }
    }
}
