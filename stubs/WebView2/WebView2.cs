// Stand-in for the Microsoft WebView2 runtime and its WinForms control, which exist only on
// Windows. The Mono build compiles this file instead of the Microsoft.Web.WebView2 package
// (see src/Galrivio.csproj); it declares only the members that src/ calls.
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri source;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Uri Source
        {
            get { return source; }
            set { source = value; if (CoreWebView2 != null) CoreWebView2.Navigate(value.ToString()); }
        }

        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal void RaiseNavigationCompleted(bool isSuccess)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess));
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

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
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 owner;

        internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 owner)
        {
            this.owner = owner;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;

        public Task<string> AddScriptToExecuteOnDocumentCreated(string javaScript) { return Task.FromResult(""); }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }

        public void Navigate(string uri) { }

        public void Reload() { }

        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }

        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) { return Task.FromResult("{}"); }

        public void PostWebMessageAsJson(string webMessageAsJson) { }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream) { return Task.FromResult(0); }
    }
}
