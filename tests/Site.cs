/*
 * Serves one fixed HTML body at /quiz.html on a free loopback port. It also makes sure a browser
 * answers DevTools requests on port 9333, starting a headless chromium with a throwaway profile
 * when none does. Serve re-arms the listener before writing each response, so every request on
 * that port gets the same body, whatever its path. Dispose closes the listener and kills the
 * browser only if this instance started it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Galrivio.Tests
{
    /// <summary>
    /// A web page served on this machine, and a Debian chromium with DevTools on port 9333 (the
    /// browser OpenSiteInChrome looks for) unless one already listens there.
    /// </summary>
    internal sealed class Site : IDisposable
    {
        public readonly string Url;
        private readonly HttpListener listener = new HttpListener();
        private readonly Process browser;

        public Site(string html)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/quiz.html";
            // The prefix covers the whole port, so the ?tab variant of Url opened by the dashboard
            // test is served as well.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            byte[] body = Encoding.UTF8.GetBytes(html);
            // The body bytes travel as the async state, so Serve needs no field to find them.
            listener.BeginGetContext(Serve, body);
            // If /json/version answers, a DevTools browser is already running. It is reused, and
            // browser stays null.
            try { new WebClient().DownloadString("http://127.0.0.1:9333/json/version"); return; } catch (WebException) { }
            string profile = Path.Combine(Path.GetTempPath(), "galrivio-test-cdp-" + Guid.NewGuid().ToString("N"));
            // --no-sandbox is added only when running as root, because chromium does not start as
            // root without it.
            browser = Process.Start(new ProcessStartInfo("chromium", (Environment.UserName == "root" ? "--no-sandbox " : "") +
                "--headless --remote-debugging-port=9333 --no-first-run --user-data-dir=" + profile + " about:blank") { UseShellExecute = false, RedirectStandardError = true });
            // The loop polls up to 100 times at 100 ms, about ten seconds. If the browser never
            // answers, the constructor still returns.
            for (int i = 0; i < 100; i++)
            {
                try { new WebClient().DownloadString("http://127.0.0.1:9333/json/version"); return; }
                catch (WebException) { System.Threading.Thread.Sleep(100); }
            }
        }

        private void Serve(IAsyncResult ar)
        {
            HttpListenerContext c;
            // EndGetContext throws once Dispose has closed the listener, and returning here ends
            // the chain of callbacks.
            try { c = listener.EndGetContext(ar); } catch (Exception) { return; }
            // Re-arming before writing lets the next request be accepted while this one is still
            // being answered.
            listener.BeginGetContext(Serve, ar.AsyncState);
            byte[] body = (byte[])ar.AsyncState;
            c.Response.ContentType = "text/html; charset=utf-8";
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
            // Errors from Kill are ignored, for example when the process has already exited.
            if (browser != null) { try { browser.Kill(); } catch (Exception) { } }
        }
    }
}
