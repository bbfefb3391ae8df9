/*
 * Runs the host side of the dashboard bridge. A single background loop, started by StartPollLoop,
 * reads the shared state file every 300 ms. When the file holds a query whose status is not
 * "done", the loop deletes the file and routes the query by its source and the routing setting to
 * a screenshot, aux, duck, keyed-provider or site handler. Answers reach the page in two ways: as
 * script evaluated in the WebView2 (PostSiteEvent, AskSite), or as web messages that reply to
 * renderer requests (OnWebMessage, Reply). All file access goes through stateFile and all parsing
 * through the shared json serializer, and failures are caught and written to host.log rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Galrivio
{
    internal sealed partial class ShellForm : Form
    {
        private void StartPollLoop()
        {
            // The flag turns a second call into a no-op, so only one loop reads and deletes the
            // state file. Nothing in this code resets it, so the loop runs for the life of the
            // form.
            if (cdpPolling) return;
            cdpPolling = true;
            // The task from Task.Run is not kept, so errors have to be handled inside the loop,
            // which its catch does.
            Task.Run(() => PollLoop());
        }

        private async Task PollLoop()
        {
            while (true)
            {
                try
                {
                    Dictionary<string, object> state = ReadState();
                    if (state != null)
                    {
                        // JavaScriptSerializer yields nested JSON objects as Dictionary<string,
                        // object>, so the as-cast gives null for a missing query or one that is
                        // not an object.
                        Dictionary<string, object> q = state.ContainsKey("query") ? state["query"] as Dictionary<string, object> : null;
                        if (q != null && IsStatusPending(q))
                        {
                            // The file is removed before the query is handled so the next 300 ms
                            // pass cannot pick the same query up again. Settings were already
                            // taken from the copy read above.
                            try { File.Delete(stateFile); } catch { }
                            Dictionary<string, object> settings = state.ContainsKey("settings") ? state["settings"] as Dictionary<string, object> : null;

                            if (Str(q, "source", "") == "screenshot")
                            {
                                // screenshot shortcut: main CDP captures while the panel still floats,
                                // then answers. Panel is hidden by the renderer only after this ack.
                                Dictionary<string, object> ak = await ScreenshotAsk().ConfigureAwait(false);
                                // ok is logged as true only when the ack exists and its ok value
                                // converts to true.
                                LogMsg("shot_ack ok=" + (ak != null && ak.ContainsKey("ok") && Convert.ToBoolean(ak["ok"])));
                                await PostSiteEvent(new Dictionary<string, object> { { "type", "GP_RESULT" }, { "url", Str(q, "url", "") }, { "result", ak } }).ConfigureAwait(false);
                            }
                            else if (Str(q, "source", "") == "aux")
                            {
                                // aux prompt (PromptPicker Generate): dedicated CDP on its own tab
                                Dictionary<string, object> aux = settings != null && settings.ContainsKey("aux") ? settings["aux"] as Dictionary<string, object> : null;
                                // Aux queries bypass routing and pass settings.aux straight
                                // through as the provider values; a missing aux block passes null.
                                Dictionary<string, object> auxRes = await CallProvider(aux, q.ContainsKey("messages") ? q["messages"] : null).ConfigureAwait(false);
                                await PostSiteEvent(new Dictionary<string, object> { { "type", "GP_RESULT" }, { "url", Str(q, "url", "") }, { "result", auxRes } }).ConfigureAwait(false);
                            }
                            else
                            {
                                // settings.routing: agnostic | last-used | role: <provider>
                                string routing = settings != null && settings.ContainsKey("routing") ? Convert.ToString(settings["routing"]) : "agnostic";
                                // Worked example: routing "last-used" with route "groq" becomes
                                // "role: groq", and route "duck" becomes "role: duck". Routing
                                // "agnostic" ignores the route, and an empty route leaves routing
                                // unchanged.
                                string route = Str(q, "route", "");
                                // per-query picker wins over the global default (agnostic stays global)
                                if (!string.IsNullOrEmpty(route) && (routing == "role: general" || routing == "last-used"))
                                    routing = route == "duck" ? "role: duck" : "role: " + route;
                                Dictionary<string, object> providers = settings != null && settings.ContainsKey("providers") ? settings["providers"] as Dictionary<string, object> : null;

                                // Only an explicit ok of false is logged, so a reply with no ok
                                // key passes silently.
                                if (routing == "role: duck")
                                {
                                    Dictionary<string, object> dres = await DdgChat(settings, q.ContainsKey("messages") ? q["messages"] : null).ConfigureAwait(false);
                                    if (dres.ContainsKey("ok") && !Convert.ToBoolean(dres["ok"]))
                                        LogMsg("duck reply failed: " + (dres.ContainsKey("error") ? Convert.ToString(dres["error"]) : ""));
                                    await PostSiteEvent(new Dictionary<string, object> { { "type", "GP_RESULT" }, { "url", Str(q, "url", "") }, { "result", dres } }).ConfigureAwait(false);
                                }
                                else if (routing.StartsWith("role: "))
                                {
                                    // Substring(6) strips the six-character "role: " prefix, so
                                    // "role: openrouter" gives "openrouter" and "role: general"
                                    // gives "general".
                                    string pid = routing.Substring(6);
                                    Dictionary<string, object> prov = providers != null && providers.ContainsKey(pid) ? providers[pid] as Dictionary<string, object> : null;
                                    Dictionary<string, object> vals = new Dictionary<string, object>();
                                    vals["provider"] = pid;
                                    // Each value falls back on its own. A provider entry holding
                                    // only a key still gets DefaultBase and DefaultModel for its
                                    // id, and an id with no entry gets an empty key.
                                    vals["base"] = prov != null && prov.ContainsKey("base") ? prov["base"] : DefaultBase(pid);
                                    vals["model"] = prov != null && prov.ContainsKey("model") ? prov["model"] : DefaultModel(pid);
                                    vals["key"] = prov != null && prov.ContainsKey("key") ? prov["key"] : "";
                                    vals["apiKey"] = vals["key"];
                                    // Only "ollama" may run without a key. Any other provider with
                                    // a blank key gets a GP_ERROR in the page instead of a CallProvider
                                    // call.
                                    if (Str(vals, "provider", "") != "ollama" && string.IsNullOrWhiteSpace(Str(vals, "key", "")))
                                    {
                                        await PostSiteEvent(new Dictionary<string, object> {
                                            { "type", "GP_ERROR" }, { "message", "Set your " + pid + " API key in Settings → AI, or switch Routing." }
                                        }).ConfigureAwait(false);
                                        LogMsg("site_reply GP_ERROR key-missing");
                                    }
                                    else
                                    {
                                        Dictionary<string, object> res = await CallProvider(vals, q.ContainsKey("messages") ? q["messages"] : null).ConfigureAwait(false);
                                        LogMsg("ai answer sent ok=" + (res != null && res.ContainsKey("ok") && Convert.ToBoolean(res["ok"])));
                                        await PostSiteEvent(new Dictionary<string, object> { { "type", "GP_RESULT" }, { "url", Str(q, "url", "") }, { "result", res } }).ConfigureAwait(false);
                                    }
                                }
                                else
                                {
                                    // Any routing that is neither a role nor duck, including the
                                    // default "agnostic", goes to the site asker along with the
                                    // query's url, which is empty when absent.
                                    Dictionary<string, object> sres = await DdgAskSite(q.ContainsKey("messages") ? q["messages"] : null, Str(q, "url", "")).ConfigureAwait(false);
                                    LogMsg("ddg_site sent ok=" + (sres != null && sres.ContainsKey("ok") && Convert.ToBoolean(sres["ok"])));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // keep the loop alive, but leave a trace - a dead queue is otherwise invisible
                    LogMsg("PollLoop error: " + ex.GetType().Name + ": " + ex.Message);
                }
                // The pause also follows a caught exception, so a failure that repeats logs
                // roughly three lines a second instead of spinning.
                await Task.Delay(300).ConfigureAwait(false);
            }
        }

        // HostMsgExpr(payload): script that hands the payload to the renderer's
        // __GP_HOST_MSG__ receiver, if one is installed.
        private string HostMsgExpr(Dictionary<string, object> payload)
        {
            // The serialized payload is a valid JavaScript literal, so it is spliced in directly
            // as the call argument.
            return "window.__GP_HOST_MSG__&&window.__GP_HOST_MSG__(" + json.Serialize(payload) + ")";
        }

        // PostSiteEvent(msg): deliver to the renderer's __GP_HOST_MSG__ receiver with a
        // rolling retry until it reports installed (window.__GP_HOST_MSG_RECV__ is set on
        // every renderer load, AFTER the GP_HELLO listener is live) - so answers still land
        // across a panel hide/show while a same-tick eval after the hello would hit a null
        // receiver and be silently dropped.
        private async Task PostSiteEvent(Dictionary<string, object> msg)
        {
            // 80 attempts with 150 ms pauses give the 12 s named in the give-up log; the time each
            // evaluation takes is added on top.
            for (int attempt = 0; attempt < 80; attempt++)
            {
                CoreWebView2 core = webView.CoreWebView2;
                if (core != null)
                {
                    try {
                    // With the receiver marked installed, the message is delivered and the result
                    // is whatever __GP_HOST_MSG_OK__ holds. Otherwise the message is pushed onto
                    // window.__gpHostQ and the expression yields false, so each pass that finds no
                    // receiver queues one more copy.
                    string expr = "window.__GP_HOST_MSG_RECV__===true?(window.__GP_HOST_MSG__("
                        + json.Serialize(msg) + "),window.__GP_HOST_MSG_OK__===true)"
                        + ":(window.__gpHostQ||(window.__gpHostQ=[]),window.__gpHostQ.push("
                        + json.Serialize(msg) + "),false)";
                    string r = await EvalAsync(core, expr).ConfigureAwait(false);
                    // Only the text "true" counts as delivered. Any other result, or an exception
                    // swallowed below, leads to another attempt after 150 ms.
                    if (r == "true") return;
                    } catch {
                    }
                }
                await Task.Delay(150).ConfigureAwait(false);
            }
            LogMsg("PostSiteEvent gave up (no receiver after 12s) type=" + (msg.ContainsKey("type") ? Convert.ToString(msg["type"]) : ""));
        }

        // AskSiteInView(msg): used by AskSite while no browser is connected. Evaluates the renderer's asker DIRECTLY and collects the answer -
        // no enqueue→poll→ack round trip, no cross-agent emitter. This is the reliable
        // answer path (mirrors settings: PostMessage delivers to the renderer it's called
        // on). Retries while the renderer is still (re)loading.
        private async Task<Dictionary<string, object>> AskSiteInView(Dictionary<string, object> msg, int timeoutMs)
        {
            int step = 80;
            // This error stays the result unless some pass parses an answer, so it is what a
            // timeout returns.
            Dictionary<string, object> res = Error("ask: no page");
            // The page gets timeoutMs plus 4000 ms to (re)load. With timeoutMs 20000 that is up to
            // 300 passes of 80 ms, not counting evaluation time.
            for (int waited = 0; waited < timeoutMs + 4000; waited += step)
            {
                CoreWebView2 core = webView.CoreWebView2;
                if (core != null)
                {
                    // bind outputs to the legacy receiver; mirror bind only if it exists
                    // (`|| true` keeps the old path so assigning window.__GP_HOST_MSG__
                    // can never break it - the bind is strictly additive)
                    string expr = "(function(){var got=null;"
                        + "window.__GP_HOST_MSG__=function(m){if(m&&m.type==='GP_RESULT'||m&&m.type==='GP_OUTPUTS')got=m;};"
                        + "if(window.__GP_BIND__)window.__GP_BIND__(function(t,d){if(t==='GP_RESULT'||t==='GP_OUTPUTS')got=d;});"
                        + "var fn=(window.__GP&&window.__GP.runSite);"
                        + "if(typeof fn!=='function')return 'NoFn';"
                        + "try{fn(" + json.Serialize(msg) + "); return 'Ok';}catch(e){return 'Threw:'+(e&&e.message||e);}})()"
                        + ";(function deadline(span){var sl=Math.min(span,5000);return new Promise(function(resolve){var t0=Date.now();"
                        + "(function poll(){var v=window['__GP_HOST_MSG__']=function(m){if(m){got=m;v.__gp_got=m;}};"
                        + "if(window.__GP_BIND__)window.__GP_BIND__(function(t,d){if(t==='GP_RESULT'||t==='GP_OUTPUTS')got=d;});"
                        + "if(got!==null||Date.now()-t0>=sl){resolve(JSON.stringify(got));return;} setTimeout(poll,150);})();});})"
                        + "(" + timeoutMs + ")";
                    // The script's value is its last statement, the deadline promise. It checks
                    // every 150 ms for at most min(timeoutMs, 5000) ms and resolves to a JSON
                    // string of whatever was captured.
                    string raw = await EvalAsync(core, expr).ConfigureAwait(false);
                    // null, undefined and the quoted NoFn marker count as no answer yet and lead
                    // to another pass.
                    if (!string.IsNullOrEmpty(raw) && raw != "null" && raw != "undefined" && raw != "\"NoFn\"")
                    {
                        Dictionary<string, object> parsed = null;
                        // raw is a JSON string literal that wraps JSON text, so it is decoded
                        // twice: first to the inner text, then to the dictionary. A parse failure
                        // falls through to another pass.
                        try { parsed = json.Deserialize<Dictionary<string, object>>(json.Deserialize<string>(raw)); } catch { }
                        if (parsed != null) return parsed;
                    }
                }
                await Task.Delay(step).ConfigureAwait(false);
            }
            return res;
        }

        /// <summary>Image format CdpScreenshot asks for; vision requests send it as PNG.</summary>
        private string screenshotFormat = "png";

        /// <summary>A DevTools command whose parameters are given as JSON text.</summary>
        private Dictionary<string, object> Cmd(string method, string paramsJson)
        {
            return new Dictionary<string, object> { { "method", method }, { "params", json.Deserialize<Dictionary<string, object>>(paramsJson) } };
        }

        private Task<Dictionary<string, object>> CdpSend(object cmd, int timeoutMs)
        {
            Dictionary<string, object> c = (Dictionary<string, object>)cmd;
            return CdpSend((string)c["method"], c["params"] as Dictionary<string, object>, timeoutMs);
        }

        // DdgAskSite(messages, url): the default route of a state-file query. The chat site
        // answers the messages, and the answer goes to the renderer as GP_RESULT for that url.
        private async Task<Dictionary<string, object>> DdgAskSite(object messages, string url)
        {
            Dictionary<string, object> res = await DdgChat(SettingsSnapshot(), messages).ConfigureAwait(false);
            await PostSiteEvent(new Dictionary<string, object> { { "type", "GP_RESULT" }, { "url", url }, { "result", res } }).ConfigureAwait(false);
            return res;
        }

        // CdpScreenshot: capture through the persistent CDP connection. Uses the
        // connection's own message loop, so no DevTools window can steal the capture.
        private async Task<byte[]> CdpScreenshot()
        {
            // Any format setting other than "jpeg" gives png.
            string fmt = screenshotFormat == "jpeg" ? "jpeg" : "png";
            object[] attempts = new object[] {
                Cmd("Page.captureScreenshot", "{\"format\":\"" + fmt + "\",\"fromSurface\":true}"),
                Cmd("Page.captureScreenshot", "{\"format\":\"" + fmt + "\"}")
            };
            // The capture is tried first with fromSurface and then without it. Each try waits up
            // to 7000 ms, so two failures take about 14 s before null is returned.
            foreach (object cmd in attempts)
            {
                Dictionary<string, object> res = await CdpSend(cmd, 7000).ConfigureAwait(false);
                string data = res != null && res.ContainsKey("data") ? res["data"] as string : null;
                // data holds the image as base64; a missing or empty field moves on to the next
                // attempt.
                if (!string.IsNullOrEmpty(data)) return Convert.FromBase64String(data);
            }
            return null;
        }

        /// <summary>
        /// Reads the settings from the state file and pushes them to the page as GP_SETTINGS. The
        /// PostSiteEvent task is not awaited, so this returns at once while delivery keeps retrying
        /// in the background.
        /// </summary>
        private void BroadcastSettings()
        {
            Dictionary<string, object> state = ReadState();
            Dictionary<string, object> settings = state != null && state.ContainsKey("settings") ? state["settings"] as Dictionary<string, object> : null;
            if (settings == null) return;
            PostSiteEvent(new Dictionary<string, object> { { "type", "GP_SETTINGS" }, { "settings", settings } });
        }

        private void Reply(int id, Dictionary<string, object> res)
        {
            if (webView.CoreWebView2 == null) return;
            // A null result is sent as {ok:true}, so the page always receives a res object.
            Dictionary<string, object> envelope = new Dictionary<string, object> { { "__galrivio", 1 }, { "id", id }, { "res", res ?? new Dictionary<string, object> { { "ok", true } } } };
            try { webView.CoreWebView2.PostWebMessageAsJson(json.Serialize(envelope)); } catch { }
        }

        private Dictionary<string, object> Ok() { return new Dictionary<string, object> { { "ok", true } }; }
        private Dictionary<string, object> OkState(Dictionary<string, object> state) { return new Dictionary<string, object> { { "ok", true }, { "state", state } }; }
        private Dictionary<string, object> Error(string message) { return new Dictionary<string, object> { { "ok", false }, { "error", message } }; }

        /// <summary>
        /// A missing, blank, unreadable or unparsable file all give null, and callers treat each of
        /// these as no state.
        /// </summary>
        private Dictionary<string, object> ReadState()
        {
            try
            {
                if (!File.Exists(stateFile)) return null;
                string text = File.ReadAllText(stateFile, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(text)) return null;
                return json.Deserialize<Dictionary<string, object>>(text);
            }
            catch { return null; }
        }

        private void WriteState(Dictionary<string, object> state)
        {
            try
            {
                // The state is written to a .tmp sibling and then moved into place, so readers
                // never see half-written JSON. Between the Delete and the Move the file is briefly
                // absent, which ReadState reports as null.
                string tmp = stateFile + ".tmp";
                File.WriteAllText(tmp, json.Serialize(state), Encoding.UTF8);
                if (File.Exists(stateFile)) File.Delete(stateFile);
                File.Move(tmp, stateFile);
            }
            catch { }
        }

        /// <summary>
        /// Never returns null: callers get an empty dictionary when there is no state or no
        /// settings object.
        /// </summary>
        private Dictionary<string, object> SettingsSnapshot()
        {
            Dictionary<string, object> state = ReadState();
            Dictionary<string, object> settings = state != null && state.ContainsKey("settings") ? state["settings"] as Dictionary<string, object> : null;
            return settings ?? new Dictionary<string, object>();
        }

        private void LogMsg(string line)
        {
            try
            {
                // host.log sits beside the state file, and each line is stamped with local time to
                // the second. Write failures are swallowed so logging can never throw.
                string path = Path.Combine(Path.GetDirectoryName(stateFile), "host.log");
                File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss") + " " + line + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        private void UiDo(Action action)
        {
            // Off the UI thread the action is queued with BeginInvoke and the caller does not wait
            // for it; on the UI thread it runs at once.
            if (InvokeRequired) { BeginInvoke(action); return; }
            action();
        }

        private static string ExtractAnswer(Dictionary<string, object> parsed)
        {
            try
            {
                // Reads the first choice of a chat-completions style reply, trying message.content
                // and then text. A missing choices key or any other shape mismatch ends in null
                // through the catch.
                object[] choices = parsed["choices"] as object[];
                if (choices != null && choices.Length > 0)
                {
                    Dictionary<string, object> ch = choices[0] as Dictionary<string, object>;
                    Dictionary<string, object> msg = ch != null && ch.ContainsKey("message") ? ch["message"] as Dictionary<string, object> : null;
                    if (msg != null && msg.ContainsKey("content")) return Convert.ToString(msg["content"]);
                    if (ch != null && ch.ContainsKey("text")) return Convert.ToString(ch["text"]);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Unknown ids, "ollama" among them, get the same base as "openai".
        /// </summary>
        private static string DefaultBase(string provider)
        {
            switch (provider) {
                case "openai": return "https://api.openai.com/v1";
                case "groq": return "https://api.groq.com/openai/v1";
                case "openrouter": return "https://openrouter.ai/api/v1";
                default: return "https://api.openai.com/v1";
            }
        }
        private static string DefaultModel(string provider)
        {
            switch (provider) {
                case "openai": return "gpt-4o-mini";
                case "groq": return "llama-3.3-70b-versatile";
                case "openrouter": return "google/gemini-2.5-flash";
                default: return "gpt-4o-mini";
            }
        }
        private static string Str(Dictionary<string, object> dict, string key, string fallback)
        {
            // Null, missing, empty and whitespace values all give the fallback, so callers compare
            // against "" without null checks.
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return fallback;
            string v = Convert.ToString(dict[key]);
            return string.IsNullOrWhiteSpace(v) ? fallback : v;
        }
        /// <summary>
        /// Errors from navigating or reloading duckCore are ignored.
        /// </summary>
        private void NavigateDuck() { try { duckCore.Navigate("https://duck.ai/"); } catch { } }
        private void ReloadDuck() { try { duckCore.Reload(); } catch { } }
        // Anything that isn't explicitly done is still being worked on (native may take seconds).
        private static bool IsStatusPending(Dictionary<string, object> q)
        {
            // Example: "Done" or "DONE" counts as finished, while a missing status or "working"
            // stays pending.
            return !string.Equals(Str(q, "status", ""), "done", StringComparison.OrdinalIgnoreCase);
        }
    }
}
