/*
 * Checks the dashboard window's WebView2 views using an HTML page written into the state's app
 * folder. The first test covers routing, the message bridge and the devtools flag. The second
 * covers screenshot mode, which writes a PNG of the window and then closes the form.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Galrivio.Tests
{
    public class WebViewTests
    {
        // A dashboard page that sends PING the way the web app does and shows the reply in its title.
        private const string PingPage = "<!doctype html><title>wait</title><script>" +
            "chrome.webview.addEventListener('message',function(e){document.title=JSON.stringify(e.data);});" +
            "chrome.webview.postMessage({__galrivio:1,id:7,msg:{type:'PING'}});</script>";

        [Fact]
        public void TheWindowShowsTheDashboardAtItsRouteAndAnswersItsMessages()
        {
            using (Shell shell = new Shell(route: "settings", devtools: true, page: PingPage))
            {
                shell.Form.Show();
                WebView2 view = shell.Field<WebView2>("webView");
                // The page copies the posted reply's JSON into its title, so the wait ends once
                // the title contains pong.
                Assert.True(shell.PumpUntil(() => view.Visible && shell.Eval("document.title").Contains("pong")));
                // The page is served from the app.galrivio.local host, and the route argument
                // becomes the hash #/settings.
                Assert.Equal("\"https://app.galrivio.local/index.html#/settings\"", shell.Eval("location.href"));
                // The reply carries the request's id 7, which ties it to the PING that was sent.
                Assert.Contains("\\\"id\\\":7", shell.Eval("document.title"));
                // devtools: true also enables DevTools on the offscreen duck view.
                Assert.True(shell.Field<WebView2>("duck").CoreWebView2.Settings.AreDevToolsEnabled);
                shell.Form.Close();
            }
        }

        [Fact]
        public void ShotModeWritesAPngOfTheWindowAndCloses()
        {
            string png = Path.Combine(Path.GetTempPath(), "galrivio-shot-" + System.Guid.NewGuid().ToString("N") + ".png");
            using (Shell shell = new Shell(shot: png, size: "1000x700", page: "<body style='background:#ff0000'>"))
            {
                // Application.Run returns only when the form closes itself, so the PNG is read
                // after it has been written.
                Application.Run(shell.Form);
                using (Bitmap shot = new Bitmap(png))
                {
                    // The 1000x700 size argument sets the image size, and the pixel at 500,400
                    // lies inside the page's red background.
                    Assert.Equal(new Size(1000, 700), shot.Size);
                    Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), shot.GetPixel(500, 400).ToArgb());
                }
            }
        }
    }
}
