using System;
using System.Runtime.InteropServices;
using System.Text;

namespace OceanDrive {
    // Windows calls for the window frame, the dark boxes and the focus. Where the DLL or its entry
    // is missing (older Windows, or Mono), each call does nothing.
    static class Native {
        /// <summary>
        /// The extern names carry a Call suffix so that the public wrappers can keep the Windows
        /// names. EntryPoint maps each one back to the real export.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        static extern int DwmSetWindowAttributeCall(IntPtr window, int attribute, ref int value, int size);
        /// <summary>
        /// Unicode marshalling sends both strings to the wide-character export. A null string is
        /// passed as a null pointer.
        /// </summary>
        [DllImport("uxtheme.dll", EntryPoint = "SetWindowTheme", CharSet = CharSet.Unicode)]
        static extern int SetWindowThemeCall(IntPtr window, string application, string list);
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        static extern bool SetForegroundWindowCall(IntPtr window);

        public static void DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size) {
            // The return code is dropped. Only a missing library or a missing entry point is
            // caught, so any other exception still reaches the caller.
            try { DwmSetWindowAttributeCall(window, attribute, ref value, size); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }
        public static void SetWindowTheme(IntPtr window, string application, string list) {
            try { SetWindowThemeCall(window, application, list); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }
        public static void SetForegroundWindow(IntPtr window) {
            try { SetForegroundWindowCall(window); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }
    }

    // The shell link (.lnk) COM interface, its methods in vtable order up to SetPath.
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW {
        /// <summary>
        /// COM calls these members by vtable slot, so they must stay in this order with none left
        /// out. Inserting or removing one would send every later call to the wrong method.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr data, int flags);
        void GetIDList(out IntPtr list);
        void SetIDList(IntPtr list);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder folder, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string folder);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short key);
        void SetHotkey(short key);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
        void Resolve(IntPtr window, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    // The shell link COM class.
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLinkObject { }
}
