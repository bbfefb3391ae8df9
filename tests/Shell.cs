using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Galrivio.Tests
{
    /// <summary>A ShellForm built as Program.RealMain builds it, with its state in a fresh folder.</summary>
    internal sealed class Shell : IDisposable
    {
        public readonly ShellForm Form;
        public readonly string StateDir;

        public Shell(string shot = null, string route = null, string size = null)
        {
            // Mono resolves LocalApplicationData from XDG_DATA_HOME.
            string root = Path.Combine(Path.GetTempPath(), "galrivio-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            StateDir = Path.Combine(root, "Galrivio");
            Form = new ShellForm(shot, route, size, false, false, null, false, false);
        }

        /// <summary>A dashboard message through the shell's own message switch.</summary>
        public Dictionary<string, object> Send(Dictionary<string, object> msg)
        {
            MethodInfo handle = typeof(ShellForm).GetMethod("HandleAsync", BindingFlags.Instance | BindingFlags.NonPublic);
            return ((Task<Dictionary<string, object>>)handle.Invoke(Form, new object[] { msg })).GetAwaiter().GetResult();
        }

        public void Dispose() { Form.Dispose(); }
    }
}
