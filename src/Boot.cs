/*
 * Prepares the process before the real program runs and then hands over to Program.RealMain. It
 * registers an assembly resolver, picks a writable folder for unpacked files, unpacks the embedded
 * web app and the WebView2 loader, and puts those folders at the front of PATH. The order matters:
 * the resolver is registered before RealMain is called, and the folder choice decides where the
 * resolver looks, where both extractions write and what goes on PATH.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Galrivio
{
    // Entry point shim. It must NOT touch WinForms or anything from
    // Microsoft.Web.WebView2 / System.Net.Http: the .NET 4.x runtime resolves the
    // referenced assemblies before our Main method body ever runs, so a first
    // AssemblyResolve handler placed there would be too late for those. Everything
    // that actually needs nugets is moved into Program.RealMain, which the CLR only
    // tries to link once we call it.
    internal static class Boot
    {
        /// <summary>
        /// NoInlining keeps Entry a separate method, so its body is compiled on its own rather than
        /// merged into Main.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Entry(string[] args)
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            // The resolver delegate captures this variable, not its current value, so the
            // reassignment in the fallback branch also changes where the resolver looks.
            string appDir = Path.Combine(exeDir, "app");
            Assembly myAssembly = Assembly.GetExecutingAssembly();

            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs rea)
            {
                try
                {
                    string shortName = new AssemblyName(rea.Name).Name + ".dll";
                    string onDisk = Path.Combine(appDir, shortName);
                    if (File.Exists(onDisk))
                        return Assembly.LoadFrom(onDisk);
                    string key = "dlls/" + shortName;
                    using (Stream s = myAssembly.GetManifestResourceStream(key))
                    {
                        if (s != null) using (MemoryStream ms = new MemoryStream())
                        {
                            s.CopyTo(ms);
                            return Assembly.Load(ms.ToArray());
                        }
                    }
                }
                catch { }
                return null;
            };

            // If the exe sits somewhere read-only like Program Files, fall back to
            // %LOCALAPPDATA%\Galrivio for the unpacked files.
            string runtimeRoot = exeDir;
            try
            {
                // Creating the folder and then writing and deleting a probe file is the
                // write-access test; any exception switches to the per-user folder.
                Directory.CreateDirectory(appDir);
                string probe = Path.Combine(appDir, ".gp-write-probe");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
            }
            catch
            {
                runtimeRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Galrivio");
                appDir = Path.Combine(runtimeRoot, "app");
                // A failure here is ignored, and the extraction steps swallow their own errors
                // too, so startup continues without unpacked files.
                try { Directory.CreateDirectory(appDir); } catch { }
            }

            ExtractEmbeddedApp(myAssembly, appDir);
            ExtractLoader(myAssembly, exeDir, runtimeRoot);
            // Put the runtime folders on PATH so native DLLs placed there are found.
            try
            {
                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                // Prepending makes these folders searched before the existing PATH entries; the
                // change applies only to this process.
                Environment.SetEnvironmentVariable("PATH", runtimeRoot + ";" + appDir + ";" + path);
            }
            catch { }

            Program.RealMain(args);
        }

        // A version marker file is written next to the app files, so a fresh build
        // is deployed and a repeat launch skips the extraction entirely.
        private static void ExtractEmbeddedApp(Assembly asm, string appDir)
        {
            try
            {
                // A missing assembly version is recorded as "0".
                string build = asm.GetName().Version != null ? asm.GetName().Version.ToString() : "0";
                string marker = Path.Combine(appDir, ".gp-version");
                string found = "";
                try { if (File.Exists(marker)) found = File.ReadAllText(marker); } catch { }
                // Extraction is skipped only when the marker matches and index.html exists, so a
                // deleted index.html forces a full re-extract even with a matching version.
                if (found == build && File.Exists(Path.Combine(appDir, "index.html"))) return;
                foreach (string res in asm.GetManifestResourceNames())
                {
                    if (!res.StartsWith("app/", StringComparison.Ordinal)) continue;
                    // Substring(4) strips "app/", so "app/css/site.css" lands at
                    // appDir\css\site.css.
                    string rel = res.Substring(4).Replace('/', Path.DirectorySeparatorChar);
                    string dest = Path.Combine(appDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (Stream s = asm.GetManifestResourceStream(res))
                    using (FileStream fs = new FileStream(dest, FileMode.Create, FileAccess.Write))
                        s.CopyTo(fs);
                }
                // The marker is written after every file has been copied, so an interrupted
                // extraction leaves no matching marker and the next launch repeats it.
                File.WriteAllText(marker, build);
            }
            catch { }
        }

        private static void ExtractLoader(Assembly asm, string exeDir, string runtimeRoot)
        {
            try
            {
                byte[] want;
                using (Stream s = asm.GetManifestResourceStream("dlls/WebView2Loader.dll"))
                {
                    if (s == null) return;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        want = ms.ToArray();
                    }
                }
                // exeDir is tried first and the return after a success means only one folder gets
                // the loader; when both paths are equal, the same folder is tried twice.
                foreach (string folder in new[] { exeDir, runtimeRoot })
                {
                    try
                    {
                        string target = Path.Combine(folder, "WebView2Loader.dll");
                        bool same = false;
                        // Only the length is compared, so an existing file with the same byte
                        // count is kept as it is.
                        try { same = File.Exists(target) && new FileInfo(target).Length == want.Length; }
                        catch { }
                        if (!same) File.WriteAllBytes(target, want);
                        return;
                    }
                    catch { /* read-only folder, try the next one */ }
                }
            }
            catch { }
        }
    }
}
