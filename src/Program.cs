/*
 * Starts the desktop shell once Boot has set up assembly resolution and unpacked files. It marks
 * the process DPI-aware and, unless --shot is given, claims a named mutex to allow a single
 * instance. If the mutex is already held, it brings another process's window forward and exits.
 * Otherwise it reads the command-line flags and options, runs ShellForm, and shows any startup
 * exception in a message box.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Galrivio
{
    internal static class Program
    {
        /// <summary>
        /// Held in a static field so the mutex stays owned for the whole run of the application.
        /// </summary>
        private static Mutex singleMutex;

        // --- Win32 ---
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumProc proc, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        private delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);

        // Second launch: bring the window that's already open to the front instead
        // of adding a whole second copy of the app to the taskbar.
        private static void FocusExisting()
        {
            uint self = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            IntPtr best = IntPtr.Zero;
            // Stops at the first visible top-level window whose process is named Galrivio and is
            // not this process; returning false ends the enumeration.
            EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                uint pid;
                GetWindowThreadProcessId(h, out pid);
                if (pid == self || !IsWindowVisible(h)) return true;
                // The process may have exited between the window lookup and this call; the
                // exception then counts as no match.
                try { if (System.Diagnostics.Process.GetProcessById((int)pid).ProcessName != "Galrivio") return true; }
                catch { return true; }
                best = h;
                return false;
            }, IntPtr.Zero);
            // Nothing happens when no window was found, and the second launch still exits.
            if (best != IntPtr.Zero) { ShowWindow(best, 9 /*SW_RESTORE*/); SetForegroundWindow(best); }
        }

        // Entry point. Hands off to Boot.Entry, which must run before *anything*
        // in this assembly (or in Microsoft.Web.WebView2 / System.Net.Http) gets a
        // chance to load: that is what the AssemblyResolve wiring in Boot is for.
        [STAThread]
        private static void Main(string[] args)
        {
            Boot.Entry(args);
        }

        // Everything below may reference types from the nugets above, so it is
        // guaranteed not to even be jitted until assembly resolution is already wired.
        internal static void RealMain(string[] args)
        {
            // Failure is ignored so startup does not depend on this call.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Snapshot runs stay separate from the live instance on purpose.
            bool shotMode = args.Any(delegate(string a) { return string.Equals(a, "--shot", StringComparison.OrdinalIgnoreCase); });
            bool devMode = args.Any(delegate(string a) { return string.Equals(a, "--dev", StringComparison.OrdinalIgnoreCase); });
            if (!shotMode)
            {
                // createdNew is false when another process already holds this name; that launch
                // focuses the existing window and returns without showing a form.
                singleMutex = new Mutex(true, "Galrivio.Desktop.SingleInstance", out bool createdNew);
                if (!createdNew) { FocusExisting(); return; }
            }

            // "--shot out.png" yields "out.png"; a trailing "--shot" yields null while shotMode is
            // still true.
            string shot = ValueOf(args, "--shot");
            string route = ValueOf(args, "--route");
            string size = ValueOf(args, "--size");
            string openPath = ValueOf(args, "--open");
            bool autoMode = args.Any(delegate(string a) { return string.Equals(a, "--auto", StringComparison.OrdinalIgnoreCase); });
            bool shotAsk = args.Any(delegate(string a) { return string.Equals(a, "--shotask", StringComparison.OrdinalIgnoreCase); });
            bool devTools = args.Any(delegate(string a) { return string.Equals(a, "--devtools", StringComparison.OrdinalIgnoreCase); });

            // Exceptions from building the form or from the message loop end up here.
            try { Application.Run(new ShellForm(shot, route, size, devTools, devMode, openPath, autoMode, shotAsk)); }
            catch (Exception ex) { MessageBox.Show(ex.ToString(), "Galrivio could not start", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        internal static string ValueOf(string[] args, string flag)
        {
            // Only the first case-insensitive match counts, and the next argument is returned even
            // if it is itself a flag, so "--route --dev" gives "--dev".
            int i = Array.FindIndex(args, delegate(string a) { return string.Equals(a, flag, StringComparison.OrdinalIgnoreCase); });
            if (i < 0 || i + 1 >= args.Length) return null;
            return args[i + 1];
        }
    }
}
