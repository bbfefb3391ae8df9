// Stand-in for the Microsoft WebView2 runtime and its WinForms control, which exist only on
// Windows. The Mono build compiles this folder instead of the Microsoft.Web.WebView2 package
// (see src/Galrivio.csproj); it declares only the members that src/ calls and does their work
// with a headless chromium page (HeadlessPage.cs), whose screenshots the control paints.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri source;
        private Image frame;
        private System.Threading.SynchronizationContext ui;

        public WebView2()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable, true);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Uri Source
        {
            get { return source; }
            // Before EnsureCoreWebView2Async has finished, the value is only stored and no page is
            // ever loaded for it. The WebView2 control instead starts its own initialization and
            // then navigates to the set Source.
            set { source = value; if (CoreWebView2 != null) CoreWebView2.Navigate(value.ToString()); }
        }

        public async Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 != null) return;
            ui = System.Threading.SynchronizationContext.Current;
            var core = new CoreWebView2(this);
            await core.Start(Math.Max(Width, 1), Math.Max(Height, 1));
            CoreWebView2 = core;
        }

        internal void RaiseNavigationCompleted(bool isSuccess)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess));
        }

        /// <summary>Runs a page event on the UI thread, as the runtime raises its events there.</summary>
        internal void OnUiThread(Action action)
        {
            if (ui != null) ui.Post(delegate { if (!IsDisposed) action(); }, null); else action();
        }

        internal void ShowFrame(Image image)
        {
            Image old = frame;
            frame = image;
            old?.Dispose();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (frame == null) { e.Graphics.Clear(BackColor); return; }
            e.Graphics.DrawImage(frame, new Rectangle(0, 0, frame.Width, frame.Height));
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            CoreWebView2?.Resize(Width, Height);
        }

        protected override void OnMouseDown(MouseEventArgs e) { Focus(); Mouse("mousePressed", e); }
        protected override void OnMouseUp(MouseEventArgs e) { Mouse("mouseReleased", e); }
        protected override void OnMouseMove(MouseEventArgs e) { Mouse("mouseMoved", e); }
        protected override void OnMouseWheel(MouseEventArgs e) { Mouse("mouseWheel", e); }

        private void Mouse(string type, MouseEventArgs e)
        {
            string button = e.Button == MouseButtons.Left ? "left" : e.Button == MouseButtons.Right ? "right"
                : e.Button == MouseButtons.Middle ? "middle" : "none";
            var p = new Dictionary<string, object>
            {
                { "type", type }, { "x", e.X }, { "y", e.Y }, { "button", button }, { "clickCount", Math.Max(e.Clicks, 1) }
            };
            if (type == "mouseWheel") { p["deltaX"] = 0; p["deltaY"] = -e.Delta; }
            CoreWebView2?.Page.Fire("Input.dispatchMouseEvent", p);
        }

        protected override bool IsInputKey(Keys keyData) { return true; }

        /// <summary>Keys that type no character go to the page as key events, the rest as text.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            string key;
            if (CoreWebView2 == null || !NamedKeys.TryGetValue(e.KeyCode, out key)) return;
            var p = new Dictionary<string, object> { { "type", "keyDown" }, { "key", key }, { "code", key }, { "windowsVirtualKeyCode", (int)e.KeyCode } };
            if (e.KeyCode == Keys.Enter) p["text"] = "\r";
            CoreWebView2.Page.Fire("Input.dispatchKeyEvent", p);
            p = new Dictionary<string, object>(p) { { "type", "keyUp" } };
            p.Remove("text");
            CoreWebView2.Page.Fire("Input.dispatchKeyEvent", p);
            e.Handled = true;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (CoreWebView2 == null || e.KeyChar < ' ') return;
            CoreWebView2.Page.Fire("Input.insertText", new Dictionary<string, object> { { "text", e.KeyChar.ToString() } });
        }

        /// <summary>
        /// Only these keys reach the page as key events, and they carry no modifier state. Other
        /// keys that type no character, such as function keys or Page Up, are dropped, whereas the
        /// runtime passes every key to the page.
        /// </summary>
        private static readonly Dictionary<Keys, string> NamedKeys = new Dictionary<Keys, string>
        {
            { Keys.Enter, "Enter" }, { Keys.Back, "Backspace" }, { Keys.Tab, "Tab" },
            { Keys.Escape, "Escape" }, { Keys.Delete, "Delete" }, { Keys.Home, "Home" },
            { Keys.End, "End" }, { Keys.Left, "ArrowLeft" }, { Keys.Right, "ArrowRight" },
            { Keys.Up, "ArrowUp" }, { Keys.Down, "ArrowDown" }
        };

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Neither setting is read anywhere here, so setting it to false changes nothing. In the
        /// runtime this turns off DevTools or the browser's keyboard shortcuts.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    /// <summary>
    /// Carries no details, unlike the runtime's arguments, which tell which process failed and how.
    /// </summary>
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) { WebMessageAsJson = webMessageAsJson; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        /// <summary>
        /// Handled is never read here, so a request left unhandled opens nothing, whereas the
        /// runtime then opens a popup window of its own.
        /// </summary>
        public bool Handled { get; set; }
        public string Uri { get; private set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceResponseView
    {
        public int StatusCode { get; internal set; }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponseView Response { get; internal set; }
    }

    public class CoreWebView2
    {
        // Gives pages the window.chrome.webview object of the runtime: postMessage goes to the
        // host through a DevTools binding, and the host's messages reach the "message" listeners.
        // Popups (window.open, target=_blank links) become NewWindowRequested.
        private const string Bridge = "(function(){var ls=[];window.chrome=window.chrome||{};" +
            "var wv={postMessage:function(m){window.__wv2Post(JSON.stringify(m));}," +
            "addEventListener:function(t,f){if(t==='message')ls.push(f);}," +
            "removeEventListener:function(t,f){var i=ls.indexOf(f);if(i>=0)ls.splice(i,1);}," +
            "__recv:function(d){var e={data:d,source:wv};ls.slice().forEach(function(f){f(e);});}};" +
            "window.chrome.webview=wv;window.open=function(u){window.__wv2Open(String(new URL(u,location.href)));return null;};" +
            "document.addEventListener('click',function(e){var a=e.target&&e.target.closest&&e.target.closest('a[target=_blank]');" +
            "if(a){e.preventDefault();window.__wv2Open(a.href);}},true);})();";

        private readonly Microsoft.Web.WebView2.WinForms.WebView2 owner;
        private readonly Dictionary<string, string> hostFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private bool lastNavigationFailed;
        private bool closing;

        internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 owner)
        {
            this.owner = owner;
            Settings = new CoreWebView2Settings();
        }

        internal HeadlessPage Page { get; private set; }

        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;

        internal async Task Start(int width, int height)
        {
            Page = new HeadlessPage();
            Page.EventReceived += OnPageEvent;
            Page.Closed += delegate { if (!closing) owner.OnUiThread(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs())); };
            await Page.Open(await HeadlessBrowser.NewPage());
            await Page.Call("Page.enable");
            await Page.Call("Runtime.enable");
            await Page.Call("Network.enable");
            await Page.Call("Runtime.addBinding", new Dictionary<string, object> { { "name", "__wv2Post" } });
            await Page.Call("Runtime.addBinding", new Dictionary<string, object> { { "name", "__wv2Open" } });
            await AddScriptToExecuteOnDocumentCreated(Bridge);
            // The chat site that the offscreen duck view opens is the stand-in in stubs/ChatSite,
            // copied next to the exe by the Mono build.
            SetVirtualHostNameToFolderMapping("duck.ai", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "chatsite"), CoreWebView2HostResourceAccessKind.Allow);
            Resize(width, height);
            var painter = Task.Run(PaintLoop);
        }

        /// <summary>While the control is shown on its form, the page is captured for it to paint.</summary>
        private async Task PaintLoop()
        {
            while (!closing)
            {
                // The control shows a screenshot taken about every quarter second and stays blank
                // until the first one, unlike the runtime, which draws the page live.
                await Task.Delay(250).ConfigureAwait(false);
                if (!owner.Visible || owner.Left < 0) continue;
                try
                {
                    var r = await Page.Call("Page.captureScreenshot", new Dictionary<string, object> { { "format", "png" } }).ConfigureAwait(false);
                    var image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)r["data"])));
                    owner.OnUiThread(() => owner.ShowFrame(image));
                }
                catch (InvalidOperationException) { }
            }
        }

        internal void Resize(int width, int height)
        {
            Page?.Fire("Emulation.setDeviceMetricsOverride", new Dictionary<string, object>
            {
                { "width", Math.Max(width, 1) }, { "height", Math.Max(height, 1) }, { "deviceScaleFactor", 1 }, { "mobile", false }
            });
        }

        internal void Close()
        {
            closing = true;
            Page?.Close();
        }

        private void OnPageEvent(string method, Dictionary<string, object> p)
        {
            switch (method)
            {
                case "Page.frameNavigated":
                    var frame = (Dictionary<string, object>)p["frame"];
                    if (!frame.ContainsKey("parentId")) lastNavigationFailed = frame.ContainsKey("unreachableUrl");
                    break;
                case "Page.loadEventFired":
                    bool ok = !lastNavigationFailed;
                    owner.OnUiThread(() => owner.RaiseNavigationCompleted(ok));
                    break;
                case "Runtime.bindingCalled":
                    string payload = (string)p["payload"];
                    if ((string)p["name"] == "__wv2Post")
                        owner.OnUiThread(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(payload)));
                    else
                        owner.OnUiThread(() => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(payload)));
                    break;
                case "Network.responseReceived":
                    var response = (Dictionary<string, object>)p["response"];
                    var args = new CoreWebView2WebResourceResponseReceivedEventArgs
                    {
                        Request = new CoreWebView2WebResourceRequest { Uri = (string)response["url"] },
                        Response = new CoreWebView2WebResourceResponseView { StatusCode = Convert.ToInt32(response["status"]) }
                    };
                    owner.OnUiThread(() => WebResourceResponseReceived?.Invoke(this, args));
                    break;
                case "Fetch.requestPaused":
                    ServeMappedFile((string)p["requestId"], (string)((Dictionary<string, object>)p["request"])["url"]);
                    break;
                case "Inspector.targetCrashed":
                    owner.OnUiThread(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs()));
                    break;
            }
        }

        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".js", "text/javascript" }, { ".css", "text/css" },
            { ".json", "application/json" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".svg", "image/svg+xml" },
            { ".ico", "image/x-icon" }, { ".woff2", "font/woff2" }, { ".txt", "text/plain" }
        };

        /// <summary>Answers a request to a mapped host name with the file from its folder, or 404.</summary>
        private void ServeMappedFile(string requestId, string url)
        {
            var uri = new Uri(url);
            string folder, file = null;
            if (hostFolders.TryGetValue(uri.Host, out folder))
                file = Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'), uri.AbsolutePath.EndsWith("/") ? "index.html" : "");
            if (file == null || !File.Exists(file))
            {
                Page.Fire("Fetch.fulfillRequest", new Dictionary<string, object> { { "requestId", requestId }, { "responseCode", 404 } });
                return;
            }
            string mime;
            if (!MimeTypes.TryGetValue(Path.GetExtension(file), out mime)) mime = "application/octet-stream";
            Page.Fire("Fetch.fulfillRequest", new Dictionary<string, object>
            {
                { "requestId", requestId }, { "responseCode", 200 },
                { "responseHeaders", new[] { new Dictionary<string, object> { { "name", "Content-Type" }, { "value", mime } } } },
                { "body", Convert.ToBase64String(File.ReadAllBytes(file)) }
            });
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreated(string javaScript)
        {
            var r = await Page.Call("Page.addScriptToEvaluateOnNewDocument", new Dictionary<string, object> { { "source", javaScript } });
            return (string)r["identifier"];
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // accessKind is ignored, so mapped files load for any page, unlike the runtime, where
            // Deny and DenyCors restrict which origins may fetch them.
            hostFolders[hostName] = folderPath;
            var patterns = new List<object>();
            foreach (string host in hostFolders.Keys)
                patterns.Add(new Dictionary<string, object> { { "urlPattern", "*://" + host + "/*" } });
            Page.Fire("Fetch.enable", new Dictionary<string, object> { { "patterns", patterns } });
        }

        public void Navigate(string uri)
        {
            Page.Call("Page.navigate", new Dictionary<string, object> { { "url", uri } }).ContinueWith(t =>
            {
                if (t.IsFaulted || t.Result.ContainsKey("errorText"))
                {
                    lastNavigationFailed = true;
                    owner.OnUiThread(() => owner.RaiseNavigationCompleted(false));
                }
            });
        }

        public void Reload() { Page.Fire("Page.reload"); }

        /// <summary>The script's value as JSON; "null" for undefined or a thrown error.</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var r = await Page.Call("Runtime.evaluate", new Dictionary<string, object>
            {
                { "expression", javaScript }, { "returnByValue", true }, { "userGesture", true }
            });
            var result = r["result"] as Dictionary<string, object>;
            if (r.ContainsKey("exceptionDetails") || result == null || !result.ContainsKey("value")) return "null";
            return HeadlessPage.Json.Serialize(result["value"]);
        }

        public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            var parameters = HeadlessPage.Json.Deserialize<Dictionary<string, object>>(parametersAsJson ?? "{}");
            return HeadlessPage.Json.Serialize(await Page.Call(methodName, parameters));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Page.Fire("Runtime.evaluate", new Dictionary<string, object>
            {
                { "expression", "window.chrome&&chrome.webview&&chrome.webview.__recv(" + webMessageAsJson + ")" }
            });
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var r = await Page.Call("Page.captureScreenshot", new Dictionary<string, object>
            {
                { "format", imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" }
            });
            byte[] bytes = Convert.FromBase64String((string)r["data"]);
            await imageStream.WriteAsync(bytes, 0, bytes.Length);
        }
    }
}
