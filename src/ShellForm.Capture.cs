using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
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
        public async Task CaptureShot()
        {
            // The finally block closes the form even when capture throws, so calling this always
            // ends the run.
            try
            {
                if (autoRun && !autoDone) await RunQueue(ReadState());
                if (shotAskTest && !shotAskDone) { await Task.Delay(900); await ScreenshotAsk(); }
                // Resolving the full path first means a bare file name still yields a folder to
                // create, because GetDirectoryName of a bare name is empty.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(this.shotPath)));
                if (CdpConnected())
                {
                    byte[] png = await CdpScreenshot();
                    // A null or empty CDP result falls back to the WebView2 preview, written to
                    // the same path.
                    if (png != null && png.Length > 0)
                    {
                        File.WriteAllBytes(this.shotPath, png);
                        Console.WriteLine("shot (cdp): " + this.shotPath);
                    }
                    else
                    {
                        using (FileStream fs = new FileStream(this.shotPath, FileMode.Create, FileAccess.Write))
                        {
                            await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                            await fs.FlushAsync();
                        }
                    }
                }
                else if (webView.CoreWebView2 == null)
                {
                    // Without a web view core, whatever is visible at the window's screen
                    // rectangle is copied, so the window has to be on top to appear.
                    await Task.Delay(400);
                    Rectangle b = this.Bounds;
                    using (Bitmap bmp = new Bitmap(b.Width, b.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.CopyFromScreen(b.Left, b.Top, 0, 0, b.Size, CopyPixelOperation.SourceCopy);
                        bmp.Save(shotPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                else
                {
                    using (FileStream fallback = new FileStream(this.shotPath, FileMode.Create, FileAccess.Write))
                    {
                        await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fallback);
                        await fallback.FlushAsync();
                    }
                }
                // Printed after every successful branch, so a CDP capture logs two lines.
                Console.WriteLine("shot: " + this.shotPath);
            }
            catch (Exception sx) { Console.WriteLine("shot failed: " + sx.Message); }
            finally { this.Close(); }
        }

        /// <summary>
        /// Being async void, exceptions here cannot be observed by the caller; every normal path
        /// ends by closing the form, directly or through CaptureShot.
        /// </summary>
        private async void AutoRun()
        {
            Dictionary<string, object> request = new Dictionary<string, object>();
            request.Add("type", "GP_RUN");
            request.Add("mode", "auto");
            Dictionary<string, object> result = await AskSite(request, 300000);
            // A null response or one without an "ok" key logs "?" instead.
            LogMsg("auto run ok=" + (result != null && result.ContainsKey("ok")
                ? Convert.ToString(result["ok"])
                : "?"));
            await Task.Delay(900);
            if (!string.IsNullOrEmpty(this.shotPath))
                await CaptureShot();
            else
                this.Close();
        }

        /// <summary>
        /// Follows the same sequence as AutoRun, but the request carries no mode and the log also
        /// includes the "text" field, defaulting to "".
        /// </summary>
        private async void ShotAsk()
        {
            Dictionary<string, object> request = new Dictionary<string, object>();
            request.Add("type", "GP_SHOTASK");
            Dictionary<string, object> response = await AskSite(request, 300000);
            LogMsg("shotask result ok=" + (response != null && response.ContainsKey("ok")
                       ? Convert.ToString(response["ok"])
                       : "?") + " text=" + (response != null
                       ? Str(response, "text", "")
                       : ""));
            await Task.Delay(900);
            if (!string.IsNullOrEmpty(this.shotPath))
                await CaptureShot();
            else
                this.Close();
        }

        private async Task<bool> EnsureChrome()
        {
            // An endpoint that already answers is reused, so no second browser is launched.
            if (await ProbeCdp())
                return true;

            string profileDir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Galrivio",
                "ChromeProfile");
            Directory.CreateDirectory(profileDir);
            string browserPath = FindBrowserExe();
            if (string.IsNullOrEmpty(browserPath))
            {
                LogMsg("EnsureChrome: no Chrome/Edge found");
                return false;
            }

            // The profile path is quoted so that a folder containing spaces stays one argument.
            string arguments = "--remote-debugging-port=" + CdpPort +
                               " --user-data-dir=\"" + profileDir +
                               "\" --no-first-run --no-default-browser-check --disable-features=Translate,MediaRouter --window-size=1280,860 about:blank";
            try
            {
                Process.Start(new ProcessStartInfo(browserPath, arguments)
                {
                    UseShellExecute = true
                });
                LogMsg("launched browser: " + browserPath);
            }
            catch (Exception e)
            {
                LogMsg("browser launch failed: " + e.Message);
                return false;
            }

            // Polling runs 40 times at 500 ms, about 20 seconds plus up to 2 seconds per probe,
            // before reporting failure.
            for (int attempts = 0; attempts < 40; attempts++)
            {
                await Task.Delay(500);
                if (await ProbeCdp())
                    return true;
            }
            return false;
        }

    }
}
