// Stand-in for the WebView2 runtime (part 2): the browser engine behind the stand-in controls.
// One headless Debian `chromium` process is started on first use; each WebView2 control gets
// its own page in it, driven over the DevTools protocol WebSocket of that page.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>The shared headless chromium process; it is killed when this process exits.</summary>
    internal static class HeadlessBrowser
    {
        private static readonly object gate = new object();
        private static Process process;
        private static int port;

        private static int Port()
        {
            lock (gate)
            {
                if (process != null && !process.HasExited) return port;
                string profile = Path.Combine(Path.GetTempPath(), "galrivio-webview2-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(profile);
                string args = "--headless --disable-gpu --no-first-run --no-default-browser-check " +
                    "--disable-background-networking --disable-component-update --disable-sync " +
                    "--remote-debugging-port=0 --user-data-dir=\"" + profile + "\" about:blank";
                if (Environment.UserName == "root") args = "--no-sandbox " + args;
                var psi = new ProcessStartInfo("chromium", args)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                Process started = Process.Start(psi);
                started.OutputDataReceived += delegate { };
                started.ErrorDataReceived += delegate { };
                started.BeginOutputReadLine();
                started.BeginErrorReadLine();
                EventHandler stop = delegate
                {
                    try { if (!started.HasExited) started.Kill(); started.WaitForExit(3000); } catch { }
                    try { Directory.Delete(profile, true); } catch { }
                };
                AppDomain.CurrentDomain.ProcessExit += stop;
                AppDomain.CurrentDomain.DomainUnload += stop;
                // chromium writes the port it picked to DevToolsActivePort in the profile folder.
                string portFile = Path.Combine(profile, "DevToolsActivePort");
                for (int i = 0; i < 300 && port == 0; i++)
                {
                    if (started.HasExited) throw new InvalidOperationException("chromium exited with code " + started.ExitCode);
                    try { port = int.Parse(File.ReadAllLines(portFile)[0]); } catch { Thread.Sleep(100); }
                }
                if (port == 0) throw new TimeoutException("chromium did not open its DevTools port");
                process = started;
                return port;
            }
        }

        /// <summary>Opens a new blank page and returns the DevTools WebSocket URL of that page.</summary>
        internal static async Task<string> NewPage()
        {
            int p = await Task.Run(() => Port()).ConfigureAwait(false);
            using (var http = new HttpClient(new HttpClientHandler { UseProxy = false }))
            {
                var res = await http.SendAsync(new HttpRequestMessage(HttpMethod.Put,
                    "http://127.0.0.1:" + p + "/json/new?about:blank")).ConfigureAwait(false);
                string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                var target = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                return (string)target["webSocketDebuggerUrl"];
            }
        }
    }

    /// <summary>One page's DevTools WebSocket: numbered calls with their replies, and events.</summary>
    internal sealed class HeadlessPage
    {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly ClientWebSocket ws = new ClientWebSocket();
        private readonly SemaphoreSlim sendGate = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending =
            new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private int lastId;

        /// <summary>Raised on the receive thread with the event's method and params.</summary>
        internal event Action<string, Dictionary<string, object>> EventReceived;
        internal event Action Closed;

        internal async Task Open(string webSocketUrl)
        {
            await ws.ConnectAsync(new Uri(webSocketUrl), CancellationToken.None).ConfigureAwait(false);
            var loop = Task.Run(ReceiveLoop);
        }

        internal async Task<Dictionary<string, object>> Call(string method, object parameters = null)
        {
            int id = Interlocked.Increment(ref lastId);
            var done = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = done;
            byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object>
            {
                { "id", id }, { "method", method }, { "params", parameters ?? new Dictionary<string, object>() }
            }));
            await sendGate.WaitAsync().ConfigureAwait(false);
            try { await ws.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { pending.TryRemove(id, out done); throw new InvalidOperationException(method + ": page connection lost", ex); }
            finally { sendGate.Release(); }
            return await done.Task.ConfigureAwait(false);
        }

        /// <summary>A call whose reply nobody waits for; failures are dropped.</summary>
        internal void Fire(string method, object parameters = null)
        {
            Call(method, parameters).ContinueWith(t => { var ignored = t.Exception; });
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var m = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    object id;
                    if (m.TryGetValue("id", out id))
                    {
                        TaskCompletionSource<Dictionary<string, object>> done;
                        if (!pending.TryRemove(Convert.ToInt32(id), out done)) continue;
                        object error;
                        if (m.TryGetValue("error", out error))
                            done.TrySetException(new InvalidOperationException(Json.Serialize(error)));
                        else
                            done.TrySetResult(m["result"] as Dictionary<string, object> ?? new Dictionary<string, object>());
                    }
                    else
                    {
                        object p;
                        m.TryGetValue("params", out p);
                        try { EventReceived?.Invoke((string)m["method"], p as Dictionary<string, object> ?? new Dictionary<string, object>()); }
                        catch (Exception ex) { Console.Error.WriteLine("webview2 stand-in: " + ex.Message); }
                    }
                }
            }
            catch { }
            foreach (var entry in pending)
                entry.Value.TrySetException(new InvalidOperationException("page connection closed"));
            Closed?.Invoke();
        }

        internal void Close()
        {
            try { ws.Abort(); } catch { }
        }
    }
}
