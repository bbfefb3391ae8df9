/*
 * Hosts a local web app in a borderless WinForms window, and can also drive a chat page in an
 * offscreen WebView2 or in an external Chrome or Edge through the DevTools protocol. The
 * constructor reads saved window geometry and the embedded scripts. OnFormLoad then sets up both
 * WebView2 controls and wires the queue commands that arrive as web messages. After that it either
 * hands off to the external browser, when an open URL was given, or maps the app folder to a
 * virtual host and navigates there. The external-browser path runs EnsureChromeAsync,
 * FindOrCreateTarget and CdpConnect in that order, then uses CdpSend and CdpReceiveLoop, which
 * match replies to requests by numeric id through cdpPending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Galrivio
{
    internal sealed partial class ShellForm : Form
    {
        /// <summary>
        /// Main view for the local app; it starts hidden and is shown only after a successful
        /// navigation, so loadLabel covers it until then.
        /// </summary>
        private readonly WebView2 webView;
        private readonly WebView2 duck;
        /// <summary>
        /// Set in OnFormLoad once the second control's core is ready; null before that.
        /// </summary>
        private CoreWebView2 duckCore;
        private readonly Panel body;
        private readonly Label loadLabel;
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so large payloads, such as the serialized panel
        /// CSS in siteScript or big DevTools messages, do not hit the serializer's default size
        /// limit.
        /// </summary>
        private readonly JavaScriptSerializer json =
            new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly HttpClient http =
            new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>
            siteAsks = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        /// <summary>
        /// When non-empty, the form runs in screenshot mode: fixed position, no taskbar entry,
        /// capture after the first load, then close.
        /// </summary>
        private readonly string shotPath;
        private readonly string startRoute;
        private readonly string openUrl;
        private readonly bool autoRun;
        private readonly bool shotAskTest;
        /// <summary>
        /// Checked by CaptureShot before it runs the queue pass.
        /// </summary>
        private bool autoDone;
        /// <summary>
        /// Checked by CaptureShot before it sends the test prompt.
        /// </summary>
        private bool shotAskDone;
        private readonly bool devtools;
        private readonly bool devMode;
        private readonly string stateFile;
        private readonly string windowFile;
        private readonly string appRoot;
        private readonly string appIndex;
        /// <summary>
        /// Set on the first successful navigation in screenshot mode, so later navigations don't
        /// schedule a second capture.
        /// </summary>
        private bool captured;
        /// <summary>
        /// The same port goes into the browser launch argument and into every discovery and
        /// WebSocket request, so all of them reach the same browser instance.
        /// </summary>
        private const int CdpPort = 9333;
        /// <summary>
        /// Injection script built once in the constructor and evaluated in the external tab by
        /// OpenSiteInChrome.
        /// </summary>
        private readonly string siteScript;
        /// <summary>
        /// Set only by the "__queue" web messages; "start" launches the run loop only while this is
        /// false.
        /// </summary>
        private bool queueRunning;
        private bool queuePaused;
        private int siteSeq;
        /// <summary>
        /// Only one DevTools socket exists at a time: CdpConnect replaces it and OnFormClosing
        /// aborts it.
        /// </summary>
        private ClientWebSocket cdpWs;
        private readonly object cdpSendLock = new object();
        /// <summary>
        /// Outstanding DevTools requests keyed by message id. CdpSend adds entries, and they are
        /// removed by the receive loop on reply or by CdpSend on send failure or timeout. Locked on
        /// itself because the receive loop runs on a thread-pool thread.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> cdpPending =
            new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        /// <summary>
        /// Incremented with Interlocked so concurrent sends get distinct ids; the first id sent is
        /// 1.
        /// </summary>
        private int cdpSeq;
        private string cdpTargetId = "";
        /// <summary>
        /// URL of the target recorded at connect time; CdpConnect reuses an open socket only while
        /// this contains duckduckgo.com.
        /// </summary>
        private string cdpUrl = "";
        private string cdpTitle = "";
        private readonly SemaphoreSlim cdpGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Completed with true by the receive loop when a Page.loadEventFired event arrives; the
        /// null-conditional call makes an unset waiter harmless.
        /// </summary>
        private TaskCompletionSource<bool> cdpLoadWaiter;
        private bool cdpPolling;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Win32 hit-test message and codes that WndProc returns so the borderless window can still
        /// be resized from its edges.
        /// </summary>
        private const int WM_NCHITTEST = 0x84, WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCLIENT = 1, HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11,
            HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15,
            HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;

        /// <summary>
        /// Uncalled async function expression, so a caller has to append an argument list with the
        /// prompt. It polls up to 40 times, 300 ms apart, for a textarea. It sets the value through
        /// the native setter and fires an input event so the page's own listeners see the text,
        /// then clicks the first enabled submit button. Completion is judged by searching page text
        /// for the first 44 characters of the whitespace-collapsed prompt followed by "Duck.ai
        /// said". It stops on "2nd Opinion", 25 s after the reply first appears, or 150 s overall,
        /// and it always resolves to a JSON string with ok and text or error.
        /// </summary>
        private const string DdgPromptShell = "(async function(prompt){var sleep=function(ms){return new Promise(function(r){setTimeout(r,ms);});};var ta=null;for(var i=0;i<40&&!ta;i++){ta=document.querySelector('textarea');if(!ta)await sleep(300);}if(!ta)return JSON.stringify({ok:false,error:'duck.ai editor missing'});var setter=Object.getOwnPropertyDescriptor(HTMLTextAreaElement.prototype,'value').set;setter.call(ta,prompt);ta.dispatchEvent(new Event('input',{bubbles:true}));await sleep(350);var ask=null;var btns=Array.prototype.slice.call(document.querySelectorAll('button[type=\"submit\"]'));for(var j=0;j<btns.length;j++){if(!btns[j].disabled){ask=btns[j];break;}}if(!ask)return JSON.stringify({ok:false,error:'Ask button disabled'});ask.click();var marker=prompt.replace(/\\s+/g,' ').trim().slice(0,44);var t0=Date.now();var duckAt=0;while(Date.now()-t0<150000){await sleep(600);var flat=((document.body.innerText||'').replace(/\\r/g,'')).replace(/\\s+/g,' ');var pos=flat.lastIndexOf(marker);if(pos===-1)continue;var tail=flat.slice(pos);var d=tail.indexOf('Duck.ai said');if(d===-1)continue;if(!duckAt)duckAt=Date.now();if(tail.indexOf('2nd Opinion')!==-1)break;if(Date.now()-duckAt>25000)break;}await sleep(900);var raw=(document.body.innerText||'').replace(/\\r/g,'');var lines=raw.split('\\n').map(function(s){return s.trim();});var you=-1;for(var y=lines.length-1;y>=0;y--){if(lines[y]==='You said'){you=y;break;}}var at=-1;for(var k=(you===-1?0:you);k<lines.length;k++){if(lines[k]==='Duck.ai said'){at=k;break;}}if(at===-1)return JSON.stringify({ok:false,error:'no reply for this prompt yet'});var j=at+1;while(j<lines.length&&!lines[j])j++;var label=lines[j]||'';if(label&&!/\\.$/.test(label))j++;var body=[];for(;j<lines.length;j++){if(lines[j]==='2nd Opinion')break;body.push(lines[j]);}var text=body.join('\\n').trim();if(!text)return JSON.stringify({ok:false,error:'empty reply'});return JSON.stringify({ok:true,text:text});})";

        /// <summary>
        /// Self-invoking script that adds the gp-desktop class, a style block and a fixed bar of
        /// minimize, maximize and close buttons. Each click posts a message carrying the __galrivio
        /// and caption fields to the host. A left mousedown on .topbar that isn't on an interactive
        /// element posts "drag", and a double-click posts "drag-dbl". The window.__GP_DESKTOP_CSS__
        /// flag makes a second run do nothing, and boot waits for DOMContentLoaded when head does
        /// not exist yet.
        /// </summary>
        private const string DesktopCss = "(function(){function cap(a){try{window.chrome.webview.postMessage({__galrivio:1,caption:a});}catch(e){}}function boot(){if(window.__GP_DESKTOP_CSS__)return;window.__GP_DESKTOP_CSS__=1;document.documentElement.classList.add('gp-desktop');var s=document.createElement('style');s.id='gp-desktop-style';s.textContent='html{scrollbar-gutter:stable}'+'.topbar{padding-right:150px}'+'.app{padding-bottom:10px}'+'#gp-caps{position:fixed;top:0;right:0;height:68px;display:flex;z-index:9999}'+'#gp-caps button{width:48px;height:68px;border:0;background:transparent;color:var(--muted,#8090a8);font-size:15px;cursor:pointer;display:grid;place-items:center;font-family:inherit}'+'#gp-caps button:hover{background:rgba(127,150,190,.14);color:var(--text,#101828)}'+'#gp-cap-close:hover{background:#e81123!important;color:#fff!important}';(document.head||document.documentElement).appendChild(s);var bar=document.createElement('div');bar.id='gp-caps';bar.innerHTML='<button id=\"gp-cap-min\" title=\"Minimize\">–</button><button id=\"gp-cap-max\" title=\"Maximize\">□</button><button id=\"gp-cap-close\" title=\"Close\">✕</button>';document.documentElement.appendChild(bar);bar.querySelector('#gp-cap-min').addEventListener('click',function(){cap('min');});bar.querySelector('#gp-cap-max').addEventListener('click',function(){cap('max');});bar.querySelector('#gp-cap-close').addEventListener('click',function(){cap('close');});var tb=document.querySelector('.topbar');if(tb){tb.addEventListener('mousedown',function(e){if(e.button!==0)return;if(e.target.closest('button,input,a,.search-pill,.theme-cycle,.avatar'))return;cap('drag');});tb.addEventListener('dblclick',function(e){if(e.target.closest('button,input,a'))return;cap('drag-dbl');});}}if(document.documentElement&&document.head){boot();}else{document.addEventListener('DOMContentLoaded',boot);}})();";

        /// <summary>
        /// Builds the form before any WebView2 is initialised: it stores the options, resolves
        /// paths, assembles siteScript, and picks the bounds from defaults, then the saved state,
        /// then the size argument, then screenshot mode, each one able to override the one before.
        /// </summary>
        internal ShellForm(string shotPath, string route, string size, bool devtools,
                           bool devMode, string openUrl, bool autoRun, bool shotAskTest)
        {
            this.shotPath = shotPath;
            this.startRoute = route;
            this.openUrl = openUrl;
            this.autoRun = autoRun;
            this.shotAskTest = shotAskTest;
            this.devtools = devtools;
            this.devMode = devMode;
            // Per-user state folder under LocalApplicationData, created up front so the later
            // writes of state.json and window.json have a directory to go into.
            string stateDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Galrivio");
            Directory.CreateDirectory(stateDir);
            stateFile = Path.Combine(stateDir, "state.json");
            windowFile = Path.Combine(stateDir, "window.json");
            appRoot = ResolveAppRoot();
            appIndex = Path.Combine(appRoot, "index.html");
            string shim = ReadResource("shim-cdp.js") ?? "";
            string content = ReadResource("content.js") ?? "";
            string panelCss = ReadResource("panel.css") ?? "";
            // The panel CSS is serialized into a JavaScript string literal and assigned to
            // window.__GP_PANEL_CSS__ ahead of the two scripts, so it is defined when they run; a
            // missing resource contributes an empty string.
            siteScript = "window.__GP_PANEL_CSS__=" + json.Serialize(panelCss) + ";\n" + shim + "\n" + content;

            Text = "Galrivio";
            // The icon is optional; a missing resource or a bad icon leaves the default.
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                    if (s != null) Icon = new Icon(s);
            }
            catch { }
            // Scaling is off so every size below is in raw pixels.
            AutoScaleMode = AutoScaleMode.None;
            // No native frame: captions come from the injected buttons, and resizing comes from
            // the hit testing in WndProc.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1080, 700);
            BackColor = Color.FromArgb(8, 12, 21);
            DoubleBuffered = true;
            KeyPreview = true;
            // Default 1380×880 at (0,0); LoadWindowState may replace it with saved bounds.
            Rectangle bounds = new Rectangle(0, 0, 1380, 880);
            bool startMax = false;
            LoadWindowState(ref bounds, out startMax);
            // Size argument in the form "WxH", where the x is case-insensitive and both numbers
            // must be strictly above 800 and 600. For example "1600X900" gives 1600×900, while
            // "800x600" is ignored. The new rectangle sits at (0,0), so the saved position is
            // dropped and the window stays centered.
            if (!string.IsNullOrEmpty(size))
            {
                string[] wh = size.ToLowerInvariant().Split('x');
                int w, h;
                if (wh.Length == 2 && int.TryParse(wh[0], out w) && int.TryParse(wh[1], out h)
                    && w > 800 && h > 600)
                    bounds = new Rectangle(0, 0, w, h);
            }
            // Screenshot mode always places the window at (40,40) with Manual start, keeping the
            // saved or requested size.
            if (!string.IsNullOrEmpty(shotPath))
            {
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                bounds = new Rectangle(40, 40, bounds.Width, bounds.Height);
            }
            Size = bounds.Size;
            // A location of exactly (0,0) is treated as unset, so the CenterScreen placement
            // applies.
            // Screenshot mode always sets its (40,40).
            if (!string.IsNullOrEmpty(shotPath) || bounds.Location != Point.Empty)
            {
                StartPosition = FormStartPosition.Manual;
                Location = bounds.Location;
            }

            // The label is added after the WebView2 and brought to front, so it covers the
            // still-hidden view until OnNavigationCompleted swaps them.
            body = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(5, 8, 15) };
            webView = new WebView2 { Dock = DockStyle.Fill, Visible = false };
            body.Controls.Add(webView);
            loadLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Starting Galrivio…",
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(127, 142, 165),
                Font = new Font("Segoe UI", 11f),
                BackColor = Color.FromArgb(5, 8, 15),
            };
            body.Controls.Add(loadLabel);
            loadLabel.BringToFront();
            // Second WebView2 sized 900×700 and placed at x = -2400, outside the form's client
            // area, so it stays out of sight while still Visible.
            duck = new WebView2
            {
                Location = new Point(-2400, 0),
                Size = new Size(900, 700),
                Visible = true
            };
            Controls.Add(duck);
            Controls.Add(body);

            Load += OnFormLoad;
            FormClosing += OnFormClosing;
        }

        /// <summary>Resolve the app directory: next to the exe, else the per-user install dir.</summary>
        private string ResolveAppRoot()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(baseDir, "app"),
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Galrivio", "app"),
                Path.Combine(baseDir, "..", "app"),
                Path.Combine(baseDir, "..", "..", "app"),
                Path.Combine(baseDir, "..", "..", "galrivio", "app"),
            };
            foreach (string c in candidates)
            {
                try
                {
                    string full = Path.GetFullPath(c);
                    if (File.Exists(Path.Combine(full, "index.html")))
                        return full;
                }
                catch { }
            }
            return Path.GetFullPath(Path.Combine(baseDir, "app"));
        }

        /// <summary>
        /// Reads an embedded manifest resource as UTF-8 text; a missing resource or any read error
        /// gives "".
        /// </summary>
        private string ReadResource(string name)
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (s == null) return "";
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
                }
            }
            catch { return ""; }
        }

        /// <summary>A JSON value as text; null gives "".</summary>
        private static string KeyStr(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>Failed responses in the offscreen chat view are written to host.log.</summary>
        private void OnDuckWebResource(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            if (e.Response != null && e.Response.StatusCode >= 400)
                LogMsg("duck resource " + e.Response.StatusCode + " " + e.Request.Uri);
        }

        /// <summary>
        /// Async void load handler, so every failure is caught here and shown on loadLabel. The
        /// main view is initialised first, then the offscreen one. After that it either opens the
        /// external browser or navigates the main view to the mapped app folder.
        /// </summary>
        private async void OnFormLoad(object sender, EventArgs e)
        {
            try
            {
                await webView.EnsureCoreWebView2Async();
                var s = webView.CoreWebView2.Settings;
                // DevTools are always enabled on the main view, while the offscreen view follows
                // the devtools option.
                s.AreDevToolsEnabled = true;
                s.AreBrowserAcceleratorKeysEnabled = true;
                ApplyNativeChrome();
                // If a browser process fails, the label is brought back with a message over the
                // dead view.
                webView.CoreWebView2.ProcessFailed += delegate(object x, CoreWebView2ProcessFailedEventArgs ev)
                {
                    if (loadLabel != null) { loadLabel.Visible = true; loadLabel.Text = "Galrivio hit a snag — reopen the app."; }
                };
                // Web messages must parse as JSON objects carrying a "__queue" key; anything else
                // is dropped. "stop" clears both running and paused, and "start" does nothing
                // while a run is already active.
                webView.CoreWebView2.WebMessageReceived += delegate(object sender2, CoreWebView2WebMessageReceivedEventArgs ev)
                {
                    Dictionary<string, object> m;
                    try { m = json.Deserialize<Dictionary<string, object>>(ev.WebMessageAsJson); }
                    catch { return; }
                    object key;
                    if (m == null || !m.TryGetValue("__queue", out key)) return;
                    switch (KeyStr(key))
                    {
                        case "pause": queuePaused = true; break;
                        case "resume": queuePaused = false; break;
                        case "stop": queueRunning = false; queuePaused = false; break;
                        case "start": if (!queueRunning) RunQueue(ReadState()); break;
                    }
                };
                webView.CoreWebView2.WebMessageReceived += OnWebMessage;
                webView.CoreWebView2.AddScriptToExecuteOnDocumentCreated(DesktopCss);
                await duck.EnsureCoreWebView2Async();
                duckCore = duck.CoreWebView2;
                duckCore.Settings.AreDevToolsEnabled = devtools;
                duckCore.NewWindowRequested += OnNewWindow;
                duckCore.WebResourceResponseReceived += OnDuckWebResource;
                if (File.Exists(appIndex))
                {
                    // The offscreen view gets the same app folder under its own host name, mapped
                    // only when index.html exists.
                    duckCore.SetVirtualHostNameToFolderMapping("duckai.galrivio.local", appRoot,
                        CoreWebView2HostResourceAccessKind.Allow);
                }
                // Subscribed before Source is set so the very first navigation is observed.
                webView.NavigationCompleted += OnNavigationCompleted;
                // When an open URL was given and the external browser opens successfully, the
                // handler returns here, and the main view is never navigated. On failure it shows
                // a notice for 700 ms and falls back to the local app.
                if (!string.IsNullOrEmpty(openUrl))
                {
                    if (await OpenSiteInChrome(openUrl))
                    {
                        if (autoRun) AutoRun(); else if (shotAskTest) ShotAsk();
                        return;
                    }
                    loadLabel.Text = "Chrome didn't open — opening the local app shell…";
                    await Task.Delay(700);
                }
                if (File.Exists(appIndex))
                {
                    webView.CoreWebView2.SetVirtualHostNameToFolderMapping("app.galrivio.local", appRoot,
                        CoreWebView2HostResourceAccessKind.Allow);
                    string nav = "https://app.galrivio.local/index.html";
                    // The route becomes the hash fragment with a leading slash added if absent:
                    // "settings" gives index.html#/settings, and "/x" is kept as is.
                    if (!string.IsNullOrEmpty(startRoute))
                        nav += "#" + (startRoute.StartsWith("/") ? startRoute : "/" + startRoute);
                    webView.Source = new Uri(nav);
                }
                else
                {
                    loadLabel.Text = "Galrivio could not find the app files.\r\n" +
                        "Reinstall Galrivio (expected app at: " + appRoot + ").";
                }
            }
            catch (Exception ex)
            {
                loadLabel.Text = "Galrivio could not start WebView2.\r\n" + ex.Message;
            }
        }

        /// <summary>
        /// Failed navigations leave the loading label in place. A success reveals the view, syncs
        /// the maximize glyph and, in screenshot mode without an open URL, arms a single capture.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess) return;
            webView.Visible = true;
            loadLabel.Visible = false;
            PushMaxGlyph();
            if (!string.IsNullOrEmpty(shotPath) && !captured && string.IsNullOrEmpty(openUrl))
            {
                captured = true;
                // UI-thread timer that waits 1.8 s so the page can render. It stops itself on its
                // first tick, so the capture and the Close run once.
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 1800 };
                t.Tick += async delegate
                {
                    t.Stop();
                    await CaptureShot();
                    Close();
                };
                t.Start();
            }
            else if (string.IsNullOrEmpty(shotPath) && !captured && (autoRun || shotAskTest))
            {
                captured = true;
                if (autoRun) AutoRunAndCapture(); else ShotAskAndCapture();
            }
        }

        /// <summary>
        /// Every new-window request from the offscreen view is marked handled, so it never opens a
        /// popup. Only absolute http or https URLs are passed to the system's default handler; any
        /// other scheme is dropped.
        /// </summary>
        private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            Uri target;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target)) return;
            if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps) return;
            try { Process.Start(target.AbsoluteUri); } catch { }
        }

        /// <summary>
        /// Runs one queue pass with its failure ignored, optionally starts the test prompt, then
        /// closes 2.6 s later. ShotAskAndCapture is async void and not awaited, so this close is
        /// timed independently of it.
        /// </summary>
        private async void AutoRunAndCapture()
        {
            try { await RunQueue(ReadState()); } catch { }
            if (shotAskTest) { await Task.Delay(900); ShotAskAndCapture(); }
            await Task.Delay(2600);
            Close();
        }

        /// <summary>
        /// Sends the test prompt with its failure ignored, then closes the form after a further 3.2
        /// s.
        /// </summary>
        private async void ShotAskAndCapture()
        {
            try { await ScreenshotAsk(); } catch { }
            await Task.Delay(3200);
            Close();
        }

        // ---------------------------------------------------- native window chrome

        private void ApplyNativeChrome()
        {
            // Rounded corners on Windows 11
            try { int p = 2; DwmSetWindowAttribute(Handle, 33, ref p, 4); }
            catch { }
            // Keep maximized windows off the taskbar
            if (WindowState == FormWindowState.Maximized)
                MaximizedBounds = Screen.FromControl(this).WorkingArea;
        }

        /// <summary>
        /// Before maximizing it sets MaximizedBounds to the working area of the window's current
        /// screen, so the borderless window doesn't cover the taskbar; then it updates the page's
        /// maximize glyph.
        /// </summary>
        private void ToggleMax()
        {
            if (WindowState == FormWindowState.Maximized) { WindowState = FormWindowState.Normal; }
            else { MaximizedBounds = Screen.FromControl(this).WorkingArea; WindowState = FormWindowState.Maximized; }
            PushMaxGlyph();
        }
        /// <summary>
        /// Fire-and-forget script that swaps the injected maximize button's text to match
        /// WindowState. It does nothing before the main view's core exists or when the button isn't
        /// in the page.
        /// </summary>
        private void PushMaxGlyph()
        {
            try
            {
                if (webView.CoreWebView2 == null) return;
                string glyph = WindowState == FormWindowState.Maximized ? "❐" : "□";
                webView.CoreWebView2.ExecuteScriptAsync("(function(){var b=document.getElementById('gp-cap-max');if(b)b.textContent='" + glyph + "';})();");
            }
            catch { }
        }
        /// <summary>
        /// Maps the caption strings posted by the injected buttons to window actions; unknown
        /// strings are ignored.
        /// </summary>
        private void HandleCaption(string caption)
        {
            switch (caption)
            {
                case "min": WindowState = FormWindowState.Minimized; break;
                case "max": ToggleMax(); break;
                case "close": Close(); break;
                case "drag":
                    // Synthesize a native caption drag
                    ReleaseCapture();
                    // After the mouse capture is released, a non-client button-down on the caption
                    // area makes Windows run its own move loop, as if the user had grabbed a
                    // native title bar.
                    SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
                    break;
                case "drag-dbl": ToggleMax(); break;
            }
        }

        /// <summary>
        /// Only in the Normal state, and only where the base hit test reports client area, a
        /// 7-pixel band inside each edge is turned into resize codes. Corners are tested before
        /// edges. For example, with a client width of 1380, x = 1375 is at least 1373 and so counts
        /// as right; with y = 3 that gives HTTOPRIGHT.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCHITTEST && WindowState == FormWindowState.Normal)
            {
                base.WndProc(ref m);
                if ((int)m.Result != HTCLIENT) return;
                long lp = m.LParam.ToInt64();
                // LParam packs the screen x in the low 16 bits and y in the high 16 bits. Casting
                // through short keeps negative coordinates on monitors left of or above the
                // primary one.
                Point pt = PointToClient(new Point((int)(short)(lp & 0xFFFF), (int)(short)((lp >> 16) & 0xFFFF)));
                int bw = 7;
                bool left = pt.X <= bw, right = pt.X >= ClientSize.Width - bw;
                bool top = pt.Y <= bw, bottom = pt.Y >= ClientSize.Height - bw;
                if (top && left) { m.Result = (IntPtr)HTTOPLEFT; return; }
                if (top && right) { m.Result = (IntPtr)HTTOPRIGHT; return; }
                if (bottom && left) { m.Result = (IntPtr)HTBOTTOMLEFT; return; }
                if (bottom && right) { m.Result = (IntPtr)HTBOTTOMRIGHT; return; }
                if (left) { m.Result = (IntPtr)HTLEFT; return; }
                if (right) { m.Result = (IntPtr)HTRIGHT; return; }
                if (top) { m.Result = (IntPtr)HTTOP; return; }
                if (bottom) { m.Result = (IntPtr)HTBOTTOM; return; }
                return;
            }
            base.WndProc(ref m);
        }

        // ------------------------------------------------------------- state + lifecycle

        private void SaveWindowState()
        {
            try
            {
                Rectangle r = (WindowState == FormWindowState.Normal) ? Bounds : RestoreBounds;
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["x"] = r.X; o["y"] = r.Y; o["w"] = r.Width; o["h"] = r.Height;
                o["max"] = WindowState == FormWindowState.Maximized;
                File.WriteAllText(windowFile, json.Serialize(o), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Any missing key or bad file throws and is caught, leaving the defaults. The size is
        /// raised to at least 1080×700 to match MinimumSize, so a saved width of 900 becomes 1080.
        /// The saved rectangle is used only if it overlaps some screen's working area, but the
        /// maximized flag is applied either way.
        /// </summary>
        private void LoadWindowState(ref Rectangle bounds, out bool maximized)
        {
            maximized = false;
            try
            {
                if (!File.Exists(windowFile)) return;
                Dictionary<string, object> o = json.Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(windowFile, Encoding.UTF8));
                if (o == null) return;
                int x = Convert.ToInt32(o["x"], CultureInfo.InvariantCulture);
                int y = Convert.ToInt32(o["y"], CultureInfo.InvariantCulture);
                int w = Convert.ToInt32(o["w"], CultureInfo.InvariantCulture);
                int h = Convert.ToInt32(o["h"], CultureInfo.InvariantCulture);
                maximized = o.ContainsKey("max") && Convert.ToBoolean(o["max"], CultureInfo.InvariantCulture);
                Rectangle candidate = new Rectangle(x, y, Math.Max(1080, w), Math.Max(700, h));
                // Only restore if the window is still on a connected screen (monitor unplugged guard).
                bool visible = Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(candidate));
                if (visible) bounds = candidate;
                if (maximized) WindowState = FormWindowState.Maximized;
            }
            catch { }
        }

        /// <summary>
        /// Saves geometry, then aborts the DevTools socket, which makes the pending ReceiveAsync
        /// fail and ends the receive loop.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            SaveWindowState();
            try { if (cdpWs != null) cdpWs.Abort(); }
            catch { }
        }

        // ---------------------------------------------------- Chrome CDP engine path

        private bool CdpConnected()
        {
            return cdpWs != null && cdpWs.State == WebSocketState.Open;
        }

        /// <summary>
        /// Returns at once while the socket is open. Otherwise it makes up to 10 HTTP probes 300 ms
        /// apart; with a 1.5 s request timeout each, the worst case is about 10 × 1.8 = 18 s before
        /// returning false.
        /// </summary>
        private async Task<bool> ProbeCdp()
        {
            if (CdpConnected()) return true;
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    if (await CdpHttpGetJson("/json/version") != null) return true;
                }
                catch { }
                await Task.Delay(300);
            }
            return false;
        }

        /// <summary>
        /// If DevTools isn't reachable, it finds a browser executable and makes one synchronous
        /// probe. If that probe gets no HTTP response at all, it asks each process named "chrome"
        /// to close its main window and waits 400 ms. It then launches the browser with the
        /// debugging port, session restore and the chat search page, and probes again.
        /// </summary>
        private async Task<bool> EnsureChromeAsync()
        {
            if (await ProbeCdp()) return true;
            string exe = FindBrowserExe();
            if (exe == null) return false;
            string probe = "http://127.0.0.1:" + CdpPort + "/json/version";
            try
            {
                HttpWebRequest first = (HttpWebRequest)WebRequest.Create(probe);
                first.Timeout = 1200; first.AllowAutoRedirect = false;
                first.Proxy = null;
                using (WebResponse ignored = first.GetResponse()) { }
            }
            catch (WebException wx)
            {
                HttpWebResponse hr = wx.Response as HttpWebResponse;
                if (hr == null)
                {
                    // No CDP endpoint: the browser must be restarted with CDP on to use its cookies.
                    try
                    {
                        foreach (Process p in Process.GetProcessesByName("chrome"))
                        {
                            if (!p.HasExited) p.CloseMainWindow();
                        }
                        await Task.Delay(400);
                    }
                    catch { }
                }
            }
            try
            {
                string args = "--remote-debugging-port=" + CdpPort + " --restore-last-session \"https://duckduckgo.com/?q=DuckDuckGo+AI+chat\"";
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe;
                psi.Arguments = args;
                psi.WindowStyle = ProcessWindowStyle.Normal;
                Process.Start(psi);
            }
            catch { return false; }
            return await ProbeCdp();
        }

        /// <summary>
        /// Searches Chrome first (Program Files, Program Files (x86), per-user install), then Edge;
        /// returns null when none exists.
        /// </summary>
        private string FindBrowserExe()
        {
            string[] cands =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
            };
            foreach (string p in cands)
            {
                try { if (File.Exists(p)) return p; } catch { }
            }
            return null;
        }

        /// <summary>
        /// GET against the local DevTools HTTP endpoint with a 1.5 s timeout and no proxy, so
        /// localhost isn't sent through a system proxy. A JSON object comes back as is; anything
        /// else is wrapped under "value", so a JSON array arrives as {"value": object[]}.
        /// Connection errors are thrown to the caller.
        /// </summary>
        private async Task<Dictionary<string, object>> CdpHttpGetJson(string path)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + CdpPort + path);
            req.Timeout = 1500;
            req.Proxy = null;
            using (HttpWebResponse resp = (HttpWebResponse)await req.GetResponseAsync())
            using (Stream rs = resp.GetResponseStream())
            using (StreamReader sr = new StreamReader(rs, Encoding.UTF8))
            {
                string txt = sr.ReadToEnd();
                object o = new JavaScriptSerializer().DeserializeObject(txt);
                if (o is Dictionary<string, object> d) return d;
                return new Dictionary<string, object> { { "value", o } };
            }
        }

        /// <summary>
        /// Up to three attempts 250 ms apart. The array wrapped under "value" is unwrapped into a
        /// list, and failure gives an empty list rather than null.
        /// </summary>
        private async Task<List<object>> CdpListTargets()
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    object o = await CdpHttpGetJson("/json/list");
                    if (o is List<object> list) return list;
                    if (o is Dictionary<string, object> d && d.ContainsKey("value") && d["value"] is object[] l2)
                        return new List<object>(l2);
                }
                catch { }
                await Task.Delay(250);
            }
            return new List<object>();
        }

    }
}
