/*
 * Routes each message from the embedded dashboard, chosen by its "type" string, to a handler that
 * returns a reply dictionary carrying "ok" or an Error(...) result. State handlers follow one
 * pattern: ReadState, change the dictionary, then WriteState; the two settings-changing handlers
 * also call BroadcastSettings afterwards. Browser-facing handlers first check CdpConnected, then
 * read the page through CdpEvalString or AskSite. EvalDispatch lets an evaluation run
 * fire-and-forget while its caller awaits a TaskCompletionSource that always completes, with an
 * empty string on failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Galrivio
{
    internal sealed partial class ShellForm : Form
    {
        /// <summary>
        /// Holds everything one evaluation needs: the form whose EvalAsyncCore runs it, the web
        /// view core and the script text.
        /// </summary>
        private sealed class EvalContext
        {
            public ShellForm owner;
            public CoreWebView2 core;
            public string expression;
        }

        /// <summary>
        /// Pairs an EvalContext with the completion source that a waiting caller awaits in place of
        /// awaiting the evaluation directly.
        /// </summary>
        private sealed class EvalDispatch
        {
            public EvalContext context;
            public TaskCompletionSource<string> tcs;

            /// <summary>
            /// Declared async void so it can be started without awaiting; the catch keeps
            /// exceptions from escaping and makes sure the completion source is always completed,
            /// so an awaiting caller cannot hang.
            /// </summary>
            public async void StartEval()
            {
                try
                {
                    // TrySetResult does not throw if the source was already completed elsewhere.
                    tcs.TrySetResult(await context.owner.EvalAsyncCore(context.core, context.expression));
                }
                catch (Exception ex)
                {
                    // On failure the result is set to an empty string before logging, so the
                    // waiter is released even if logging fails.
                    tcs.TrySetResult("");
                    context.owner.LogMsg("Eval marshal failed: " + ex.Message);
                }
            }
        }

        private async Task<Dictionary<string, object>> HandleAsync(Dictionary<string, object> msg)
        {
            // A null message, or one without "type", is rejected before msg["type"] is indexed,
            // which would otherwise throw KeyNotFoundException.
            if (msg == null || !msg.ContainsKey("type"))
            {
                return Error("empty message");
            }
            // Convert.ToString returns an empty string for a null value, so such a message falls
            // through to the default branch as "unknown message ".
            string type = Convert.ToString(msg["type"]);
            switch (type)
            {
                case "PING":
                {
                    Dictionary<string, object> pongResult = new Dictionary<string, object>();
                    pongResult.Add("ok", true);
                    // Milliseconds since the Unix epoch in UTC, which lets the dashboard measure
                    // round-trip time.
                    pongResult.Add("pong", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    return pongResult;
                }
                case "GET_STATE":
                {
                    // Null means nothing has been stored yet. Here it is reported as an error,
                    // while other handlers create a fresh version 2 state instead.
                    Dictionary<string, object> current = ReadState();
                    if (current == null)
                    {
                        return Error("no state yet");
                    }
                    return OkState(current);
                }
                case "SET_STATE":
                {
                    // Any payload that is not a dictionary becomes null through "as". A valid
                    // state replaces the stored one whole rather than being merged.
                    Dictionary<string, object> newState = msg.ContainsKey("state") ? msg["state"] as Dictionary<string, object> : null;
                    if (newState == null)
                    {
                        return Error("bad state");
                    }
                    WriteState(newState);
                    BroadcastSettings();
                    return OkState(newState);
                }
                case "GET_SETTINGS":
                {
                    Dictionary<string, object> current = ReadState();
                    // A missing state, a missing "settings" key and a non-dictionary value all
                    // produce an empty settings dictionary in the reply.
                    Dictionary<string, object> settings = (current == null || !current.ContainsKey("settings")) ? null : current["settings"] as Dictionary<string, object>;
                    Dictionary<string, object> result = new Dictionary<string, object>();
                    result.Add("ok", true);
                    result.Add("settings", settings ?? new Dictionary<string, object>());
                    return result;
                }
                case "PATCH_SETTINGS":
                {
                    Dictionary<string, object> patch = msg.ContainsKey("patch") ? msg["patch"] as Dictionary<string, object> : null;
                    if (patch == null)
                    {
                        return Error("bad patch");
                    }
                    Dictionary<string, object> current = ReadState();
                    if (current == null)
                    {
                        // PATCH_SETTINGS can run before any state exists; it starts from a version
                        // 2 state holding only the settings.
                        current = new Dictionary<string, object>();
                        current.Add("version", 2);
                    }
                    Dictionary<string, object> settings = current.ContainsKey("settings") ? current["settings"] as Dictionary<string, object> : null;
                    if (settings == null)
                    {
                        settings = new Dictionary<string, object>();
                    }
                    // The merge is shallow: settings {a:1, b:2} patched with {b:3, c:4} becomes
                    // {a:1, b:3, c:4}. A nested dictionary is replaced whole, and a null value is
                    // stored rather than removing the key.
                    foreach (KeyValuePair<string, object> pair in patch)
                    {
                        settings[pair.Key] = pair.Value;
                    }
                    // Reassigning the key is needed when settings was newly created or the stored
                    // value was not a dictionary.
                    current["settings"] = settings;
                    WriteState(current);
                    BroadcastSettings();
                    Dictionary<string, object> result = new Dictionary<string, object>();
                    result.Add("ok", true);
                    result.Add("settings", settings);
                    return result;
                }
                case "OPEN_SITE":
                {
                    string url = msg.ContainsKey("url") ? Convert.ToString(msg["url"]) : null;
                    Uri uri;
                    if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                    {
                        return Error("bad url");
                    }
                    // The boolean from OpenSiteInChrome goes back to the dashboard as "panel".
                    bool panel = await OpenSiteInChrome(uri.AbsoluteUri);
                    Dictionary<string, object> panelResult = new Dictionary<string, object>();
                    panelResult.Add("ok", true);
                    panelResult.Add("panel", panel);
                    return panelResult;
                }
                case "OPEN_DASHBOARD":
                {
                    // Show, then restore from minimized, then Activate, so the window comes
                    // forward even when it was hidden or minimized.
                    Show();
                    if (WindowState == FormWindowState.Minimized)
                    {
                        WindowState = FormWindowState.Normal;
                    }
                    Activate();
                    return Ok();
                }
                case "GET_ACTIVE_TAB":
                {
                    // These defaults are replied when no browser is connected. "desktop" is true
                    // in every reply.
                    string currentUrl = "";
                    string pageTitle = "Galrivio Desktop";
                    if (CdpConnected())
                    {
                        currentUrl = await CdpEvalString("location.href");
                        pageTitle = await CdpEvalString("document.title || ''");
                        // A page with no title gets a generic label, unlike ENQUEUE_CURRENT, which
                        // falls back to the host.
                        if (string.IsNullOrEmpty(pageTitle))
                        {
                            pageTitle = "Browser tab";
                        }
                    }
                    Dictionary<string, object> desktopResult = new Dictionary<string, object>();
                    desktopResult.Add("ok", true);
                    desktopResult.Add("desktop", true);
                    // The null-coalescing guards keep null out of the reply if an evaluation
                    // returned null.
                    desktopResult.Add("url", currentUrl ?? "");
                    desktopResult.Add("title", pageTitle ?? "");
                    return desktopResult;
                }
                case "TOGGLE_PANEL_ACTIVE":
                {
                    if (!CdpConnected())
                    {
                        return Error("Open a site first — Sites → Open brings the panel with it.");
                    }
                    Dictionary<string, object> siteRequest = new Dictionary<string, object>();
                    siteRequest.Add("type", "GP_TOGGLE");
                    // Whatever AskSite returns is discarded, and Ok is replied once it completes.
                    await AskSite(siteRequest, 15000);
                    return Ok();
                }
                case "ENQUEUE_CURRENT":
                {
                    if (!CdpConnected())
                    {
                        return Error("Open a site first — Sites → Open.");
                    }
                    string siteUrl = await CdpEvalString("location.href");
                    // The case-insensitive "http" prefix also accepts https and rejects pages such
                    // as about:blank.
                    if (string.IsNullOrWhiteSpace(siteUrl) || !siteUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        return Error("Open a website first.");
                    }
                    string tabTitle = await CdpEvalString("document.title || ''");
                    Dictionary<string, object> loadedState = ReadState();
                    if (loadedState == null)
                    {
                        Dictionary<string, object> defaultState = new Dictionary<string, object>();
                        defaultState.Add("version", 2);
                        loadedState = defaultState;
                    }
                    // A queue stored as anything other than a JSON array is replaced by an empty
                    // list, and that list is what gets written back.
                    System.Collections.ArrayList queue = loadedState.ContainsKey("queue") ? loadedState["queue"] as System.Collections.ArrayList : null;
                    if (queue == null)
                    {
                        queue = new System.Collections.ArrayList();
                        loadedState["queue"] = queue;
                    }
                    string siteHost = "";
                    // The Uri constructor throws on a malformed string; in that case the host
                    // stays empty and the item is still queued.
                    try
                    {
                        siteHost = new Uri(siteUrl).Host;
                    }
                    catch
                    {
                    }
                    Dictionary<string, object> newItem = new Dictionary<string, object>();
                    // The id is "q" followed by the current Unix time in milliseconds, formatted
                    // with the invariant culture.
                    newItem.Add("id", "q" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));
                    // An empty or whitespace title falls back to the host name.
                    newItem.Add("title", !string.IsNullOrWhiteSpace(tabTitle) ? tabTitle : siteHost);
                    newItem.Add("url", siteUrl);
                    newItem.Add("site", siteHost);
                    newItem.Add("status", "ready");
                    newItem.Add("questions", 0);
                    newItem.Add("createdAt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    // New items go to index 0, so the queue is kept newest first.
                    queue.Insert(0, newItem);
                    WriteState(loadedState);
                    Dictionary<string, object> queueResult = new Dictionary<string, object>();
                    queueResult.Add("ok", true);
                    queueResult.Add("item", newItem);
                    queueResult.Add("state", loadedState);
                    return queueResult;
                }
                case "RUN_QUEUE":
                {
                    // RunQueue is not awaited. Ok is replied immediately, and the run's
                    // outcome is not part of this reply.
                    RunQueue(ReadState());
                    return Ok();
                }
                case "PAUSE_QUEUE":
                {
                    // The in-memory flag is set even when no stored state exists to update.
                    queuePaused = true;
                    Dictionary<string, object> current = ReadState();
                    if (current != null)
                    {
                        // Other keys of an existing flow dictionary are kept; a missing or
                        // non-dictionary flow is replaced by a new one.
                        Dictionary<string, object> flow = (!current.ContainsKey("flow") || !(current["flow"] is Dictionary<string, object>))
                            ? new Dictionary<string, object>()
                            : (Dictionary<string, object>)current["flow"];
                        flow["running"] = false;
                        current["flow"] = flow;
                        WriteState(current);
                    }
                    return Ok();
                }
                case "REPORT":
                {
                    Dictionary<string, object> report = msg.ContainsKey("report") ? msg["report"] as Dictionary<string, object> : null;
                    Dictionary<string, object> current = ReadState();
                    if (current == null)
                    {
                        // Without stored state the report is dropped, but the reply is still Ok.
                        return Ok();
                    }
                    Dictionary<string, object> stats = current.ContainsKey("stats") ? current["stats"] as Dictionary<string, object> : null;
                    if (stats == null)
                    {
                        stats = new Dictionary<string, object>();
                        current["stats"] = stats;
                    }
                    if (report != null && report.ContainsKey("stats") && report["stats"] is Dictionary<string, object>)
                    {
                        Dictionary<string, object> reported = (Dictionary<string, object>)report["stats"];
                        foreach (string key in new string[] { "answers", "submitted", "runs", "seconds" })
                        {
                            double previous = stats.ContainsKey(key) ? Convert.ToDouble(stats[key], CultureInfo.InvariantCulture) : 0;
                            double added = reported.ContainsKey(key) ? Convert.ToDouble(reported[key], CultureInfo.InvariantCulture) : 0;
                            stats[key] = previous + added;
                        }
                    }
                    // The state is written even when the report carried no stats, which persists a
                    // newly created empty stats dictionary.
                    WriteState(current);
                    return Ok();
                }
                case "AI_CHAT":
                {
                    // Settings sent with the message take precedence over the stored snapshot.
                    Dictionary<string, object> settings = msg.ContainsKey("settings") ? msg["settings"] as Dictionary<string, object> : null;
                    if (settings == null)
                    {
                        settings = SettingsSnapshot();
                    }
                    // Messages go to CallProvider as the raw deserialized object, and may be null.
                    object messages = msg.ContainsKey("messages") ? msg["messages"] : null;
                    return await CallProvider(settings, messages);
                }
                case "SCREENSHOT_ASK":
                    return await ScreenshotAsk();
                case "AI_TEST":
                    return await PingChat();
                default:
                    return Error("unknown message " + type);
            }
        }
    }
}
