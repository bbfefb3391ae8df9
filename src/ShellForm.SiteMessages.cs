/*
 * Relays JSON messages between the embedded page, the host's dispatcher and a separately driven
 * browser reached over CDP. Messages from the embedded page arrive through OnWebMessage, go to
 * HandleAsync and are answered with Reply. CdpPollLoop drains the remote page's outbound queue about
 * every 450 ms, dispatching its requests and settling pending AskSite calls. The pending calls are
 * shared with AskSite through siteAsks, keyed by ids drawn from siteSeq.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Galrivio {

    internal sealed partial class ShellForm : Form {

        /// <summary>
        /// Wraps the message as {"msg": ...} and evaluates it in the remote page; when CDP is not
        /// connected the message is dropped without notice.
        /// </summary>
        private async Task ForwardHostMessage(Dictionary<string, object> msg) {
            if (CdpConnected()) {
                await CdpEvalValue(HostMsgExpr(new Dictionary<string, object> { {"msg", msg} }));
            }
        }

        /// <summary>
        /// Stays 0 until the envelope's id is parsed, so the catch block sends an error reply only
        /// for requests it can address.
        /// </summary>
        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            int id = 0;
            try {
                var env = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                // Messages without the __galrivio marker are ignored and get no reply.
                if (env == null || !env.ContainsKey("__galrivio")) return;
                // -- .NET host glue for the native Glass window shell (titlebar/buttons) --
                {
                    string caption = env.ContainsKey("caption") ? Convert.ToString(env["caption"]) : null;
                    // Caption button messages return before id is read, so they need no id and get
                    // no reply.
                    if (!string.IsNullOrEmpty(caption)) {
                        HandleCaption(caption);   // glass close / min / max
                        return;
                    }
                }
                // A missing id throws here while id is still 0, so the catch block sends nothing.
                id = Convert.ToInt32(env["id"], CultureInfo.InvariantCulture);
                var msg = env.ContainsKey("msg") ? (env["msg"] as Dictionary<string, object>) : null;
                // A missing or non-object msg reaches HandleAsync as null.
                Dictionary<string, object> res = await HandleAsync(msg);
                Reply(id, res);
            } catch (Exception ex) {
                if (id != 0) {
                    var err = new Dictionary<string, object>();
                    err.Add("ok", false);
                    err.Add("error", ex.Message);
                    Reply(id, err);
                }
            }
        }

        private async Task CdpPollLoop() {
            // The do-while always runs one pass, even if CDP is already disconnected, before
            // checking CdpConnected again.
            do {
                await Task.Delay(450);
                // splice(0) empties the page array as it reads it, so each queued entry is drained
                // only once; an empty queue yields "[]".
                string drain = "window.__GP_OUT__&&window.__GP_OUT__.length?JSON.stringify(window.__GP_OUT__.splice(0)):\"[]\"";
                var outStr = await CdpEvalString(drain);
                if (!String.IsNullOrEmpty(outStr) && outStr != "[]") {
                    List<object> msgs = null;
                    // A batch that fails to parse is skipped for this pass.
                    try { msgs = json.Deserialize<List<object>>(outStr); } catch (Exception) { msgs = null; }
                    if (msgs != null) {
                        foreach (object mo in msgs) {
                            var m = mo as Dictionary<string, object>;
                            if (m == null) continue;
                            // A failing entry is logged and skipped, so polling goes on.
                            try {
                            // Entries carrying replyTo answer an earlier AskSite call rather than
                            // asking for work.
                            if (m.ContainsKey("replyTo")) {
                                int replyTo = Convert.ToInt32(m["replyTo"], CultureInfo.InvariantCulture);
                                TaskCompletionSource<Dictionary<string, object>> ask;
                                // Replies that arrive after AskSite has timed out find no entry
                                // and are discarded.
                                if (siteAsks.TryGetValue(replyTo, out ask)) {
                                    siteAsks.Remove(replyTo);
                                    var sr = m.ContainsKey("res") ? (m["res"] as Dictionary<string, object>) : null;
                                    // A reply without an object res resolves the ask as {"ok":
                                    // true}.
                                    ask.TrySetResult(sr ?? new Dictionary<string, object>{{"ok", true}});
                                }
                                continue;
                            }
                            // Entries carrying neither replyTo nor id are skipped.
                            if (!m.ContainsKey("id")) continue;
                            int id = Convert.ToInt32(m["id"], CultureInfo.InvariantCulture);
                            Dictionary<string, object> msg = m.ContainsKey("msg") ? (m["msg"] as Dictionary<string, object>) : null;
                            string ctype = msg != null ? Str(msg, "type", "") : "";
                            LogMsg("SiteMsg <- " + ctype + " id=" + id);
                            // capture-driven AI round-trips talk back to the page over the
                            // polled channel, so they must run detached or the poller blocks.
                            if (ctype == "AI_CHAT" || ctype == "SCREENSHOT_ASK") {
                                // Copied into locals so the detached task keeps the values of this
                                // iteration.
                                int capturedId = id;
                                var capturedMsg = msg;
                                Task.Run(async () => {
                                    Dictionary<string, object> cres;
                                    try { cres = await HandleAsync(capturedMsg); }
                                    catch (Exception ex) { cres = Error(ex.Message); }
                                    // The reply goes back as {"id", "res"}; failures while sending
                                    // it are swallowed, since no caller is waiting.
                                    try { await CdpEvalValue(HostMsgExpr(new Dictionary<string, object>{{"id", capturedId},{"res", cres}})); }
                                    catch (Exception) { }
                                });
                                continue;
                            }
                            // Other requests are awaited inline, so the next entry waits until
                            // this one is dispatched and answered.
                            Dictionary<string, object> res;
                            try { res = await HandleAsync(msg); }
                            catch (Exception ex) { res = Error(ex.Message); }
                            LogMsg("SiteMsg -> ok=" + (res != null && res.ContainsKey("ok") ? Convert.ToString(res["ok"]) : "?")
                                + " err=" + (res != null ? Str(res, "error", "") : ""));
                            await CdpEvalValue(HostMsgExpr(new Dictionary<string, object>{{"id", id},{"res", res}}));
                            } catch (Exception ex) { LogMsg("SiteMsg failed: " + ex.Message); }
                        }
                    }
                }
            } while (CdpConnected());
            // Cleared only when the loop ends on disconnect.
            cdpPolling = false;
        }

        // Round-trip the connected panel over CDP and wait for its reply or the timeout.
        private async Task<Dictionary<string, object>> AskSite(Dictionary<string, object> msg, int timeoutMs) {
            if (!CdpConnected()) return await AskSiteInView(msg, timeoutMs);
            // For example, with siteSeq at 7 this ask uses id 8, and the page must reply with
            // replyTo 8.
            int askId = ++siteSeq;
            var tcs = new TaskCompletionSource<Dictionary<string, object>>();
            siteAsks[askId] = tcs;
            LogMsg("AskSite -> " + Str(msg, "type", "?") + " id=" + askId);
            await CdpEvalValue(HostMsgExpr(new Dictionary<string, object>{{"askId", askId},{"msg", msg}}));
            // With timeoutMs 5000, a reply after five seconds loses the race and returns the
            // timeout error.
            var done = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
            // Removed on both paths, so the entry never outlives this call.
            siteAsks.Remove(askId);
            if (done == tcs.Task) {
                LogMsg("AskSite <- " + Str(msg, "type", "?") + " ok=" + (tcs.Task.Result.ContainsKey("ok") ? Convert.ToString(tcs.Task.Result["ok"]) : "?"));
                return tcs.Task.Result;
            }
            LogMsg("AskSite TIMEOUT " + Str(msg, "type", "?"));
            return Error("page did not answer in time");
        }

        // Full-window viewport capture over CDP as PNG; null on failure.
        private async Task<byte[]> CaptureViewportPngAsync() {
            // Returns null when the CDP reply is missing or has no data field, or when the data is
            // not valid base64.
            var r = await CdpSend("Page.captureScreenshot", new Dictionary<string, object>{{"format", "png"}});
            if (r == null || !r.ContainsKey("data")) return null;
            try { return Convert.FromBase64String(Convert.ToString(r["data"])); } catch { return null; }
        }
    }
}
