using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace Galrivio.Tests
{
    /// <summary>A ShellForm built as Program.RealMain builds it, with its state in a fresh folder.</summary>
    internal sealed class Shell : IDisposable
    {
        public readonly ShellForm Form;
        public readonly string StateDir;

        public Shell(string shot = null, string route = null, string size = null, bool devtools = false, string page = null, bool app = false)
        {
            // Mono resolves LocalApplicationData from XDG_DATA_HOME.
            string root = Path.Combine(Path.GetTempPath(), "galrivio-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            StateDir = Path.Combine(root, "Galrivio");
            if (page != null)
            {
                Directory.CreateDirectory(Path.Combine(StateDir, "app"));
                File.WriteAllText(Path.Combine(StateDir, "app", "index.html"), page);
            }
            // The real dashboard, extracted from the program's resources as Boot does at start.
            if (app)
                typeof(ShellForm).Assembly.GetType("Galrivio.Boot").GetMethod("ExtractEmbeddedApp", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { typeof(ShellForm).Assembly, Path.Combine(StateDir, "app") });
            // A fresh UI context for each form, as the program has in its one run; one left by an
            // earlier Application.Run in this process no longer delivers posts.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new ShellForm(shot, route, size, devtools, false, null, false, false);
        }

        /// <summary>A dashboard message through the shell's own message switch.</summary>
        public Dictionary<string, object> Send(Dictionary<string, object> msg)
        {
            MethodInfo handle = typeof(ShellForm).GetMethod("HandleAsync", BindingFlags.Instance | BindingFlags.NonPublic);
            return ((Task<Dictionary<string, object>>)handle.Invoke(Form, new object[] { msg })).GetAwaiter().GetResult();
        }

        public T Field<T>(string name)
        {
            return (T)typeof(ShellForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        /// <summary>Runs the UI message loop until the condition holds or the time is up.</summary>
        public bool PumpUntil(Func<bool> done, int seconds = 40)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                Application.DoEvents();
                if (done()) return true;
                Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>A script's JSON value in the dashboard view, with the message loop running.</summary>
        public string Eval(string script)
        {
            var core = Field<WebView2>("webView").CoreWebView2;
            if (core == null) return "null";
            Task<string> t = core.ExecuteScriptAsync(script);
            PumpUntil(() => t.IsCompleted, 10);
            return t.Result;
        }

        /// <summary>A private method's task result, with the message loop running.</summary>
        public T Call<T>(string name, params object[] args)
        {
            Task<T> t = (Task<T>)typeof(ShellForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, args);
            PumpUntil(() => t.IsCompleted, 60);
            return t.Result;
        }

        public void Dispose() { Form.Dispose(); }
    }
}
