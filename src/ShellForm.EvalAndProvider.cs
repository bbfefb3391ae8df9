/*
 * Runs JavaScript in an embedded WebView2 page through the DevTools Runtime.evaluate method and
 * returns the result as text or a parsed dictionary. It also sends chat requests, either down the
 * embedded-page route or as a JSON POST to a provider's chat-completions endpoint. EvalAsync moves
 * each call onto the UI thread before EvalAsyncCore talks to the protocol, and EvalJson builds on
 * it. CallProvider reads provider, address, key, model and limits from settings, then hands a body
 * to PostChat, which returns a dictionary with an ok flag or an error. WaitUntilReady polls the
 * page until a textarea exists, navigating or reloading first when needed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace Galrivio
{
    internal sealed partial class ShellForm : Form
    {
        /// <summary>
        /// Returns the script's value as text, or an empty string when core is null or anything
        /// fails. Failures are logged rather than thrown, so callers test for empty instead of
        /// catching.
        /// </summary>
        private async Task<string> EvalAsync(CoreWebView2 core, string expression)
        {
            try
            {
                if (core == null) return "";
                // CoreWebView2 must be used from the UI thread, so a call from another thread is
                // posted with BeginInvoke. The caller then awaits a TaskCompletionSource that the
                // posted delegate completes.
                if (InvokeRequired)
                {
                    var done = new TaskCompletionSource<string>();
                    // The async lambda is an Action, so an exception escaping it would not reach
                    // the caller. It is copied into the completion source instead, and the outer
                    // catch sees it.
                    BeginInvoke(new Action(async () =>
                    {
                        try { done.SetResult(await EvalAsyncCore(core, expression)); }
                        catch (Exception ex) { done.SetException(ex); }
                    }));
                    return await done.Task;
                }
                return await EvalAsyncCore(core, expression);
            }
            catch (Exception ex)
            {
                LogMsg("[eval-wrapper] " + ex.Message);
                return "";
            }
        }
        /// <summary>
        /// Returns empty for a null core, a script exception, a missing result, or a null or
        /// undefined value.
        /// </summary>
        private async Task<string> EvalAsyncCore(
            CoreWebView2 core,
            string expression)
        {
            try
            {
                if (core == null) return "";
                var args = new Dictionary<string, object>();
                args.Add("expression", expression);
                // awaitPromise makes the reply wait for a returned promise to settle.
                // returnByValue asks for the value itself as JSON rather than a remote object
                // reference.
                args.Add("awaitPromise", true);
                args.Add("returnByValue", true);
                args.Add("userGesture", true);
                string raw = await core.CallDevToolsProtocolMethodAsync(
                    "Runtime.evaluate",
                    json.Serialize(args));

                var parsed = json.Deserialize<Dictionary<string, object>>(raw);
                if (parsed == null) return "";
                // A thrown script error comes back as exceptionDetails, so it is checked before
                // the result, and its text is logged.
                if (parsed.ContainsKey("exceptionDetails") &&
                    parsed["exceptionDetails"] != null)
                {
                    var ex = parsed["exceptionDetails"]
                        as Dictionary<string, object>;
                    string why = ex != null ? Str(ex, "text", "script error")
                                            : "script error";
                    LogMsg("Eval exception: " + why);
                    return "";
                }
                var result = parsed.ContainsKey("result")
                    ? parsed["result"] as Dictionary<string, object> : null;
                if (result == null) return "";
                // An undefined result carries no value key, so it falls through to empty just like
                // null.
                if (!result.TryGetValue("value", out object value) || value == null)
                    return "";
                // Strings pass through unquoted, while numbers, booleans and objects are
                // re-serialized. For example, 42 becomes the text 42 and true becomes true.
                string textVal = value as string;
                if (textVal != null) return textVal;
                return json.Serialize(value);
            }
            catch (Exception error)
            {
                LogMsg("Eval failed: " + error.Message);
                return "";
            }
        }
        /// <summary>
        /// Parses script output that is either a JSON string or an object returned by value. It
        /// returns null for empty, failed or non-object output.
        /// </summary>
        private async Task<Dictionary<string,object>> EvalJson(
            CoreWebView2 core,
            string script)
        {
            string value = await EvalAsync(core, script);
            if (string.IsNullOrEmpty(value)) return null;
            // Only the first 320 characters are logged, with line breaks flattened so each entry
            // stays on one log line.
            LogMsg("EvalJson raw: " +
                   (value.Length > 320 ? value.Substring(0, 320) : value)
                   .Replace("\r", " ").Replace("\n", " "));
            try { return json.Deserialize<Dictionary<string, object>>(value); }
            catch { return null; }
        }
        /// <summary>
        /// A null settings falls back to SettingsSnapshot. The duck provider or an empty provider
        /// name goes to DdgChat instead of HTTP.
        /// </summary>
        private async Task<Dictionary<string, object>> CallProvider(
            Dictionary<string, object> settings,
            object messages)
        {
            if (settings == null) settings = SettingsSnapshot();
            string provider = Str(settings, "provider", "duck");
            string model    = Str(settings, "model", "");
            if (provider == "duck" || provider == "")
                return await DdgChat(settings, messages);
            // baseUrl wins over base, and if both are blank the provider's default base is used.
            string baseUrl  = Str(settings, "baseUrl", "");
            if (String.IsNullOrWhiteSpace(baseUrl))
                baseUrl = Str(settings, "base", "");
            string apiKey   = Str(settings, "apiKey", "");
            if (String.IsNullOrWhiteSpace(baseUrl))
            { baseUrl = DefaultBase(provider); }
            // A missing key becomes an error result, so only the duck route runs without a key.
            if (String.IsNullOrWhiteSpace(apiKey))
            { return Error("Add an API key in Models first."); }
            if (String.IsNullOrWhiteSpace(model)) model = DefaultModel(provider);
            // Trailing slashes are trimmed, so a base ending in /v1/ becomes /v1/chat/completions
            // with a single slash.
            Uri endpoint; string trimmed = baseUrl.TrimEnd('/') + "/chat/completions";
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out endpoint))
            { return Error("That base URL is not a valid address."); }
            // Values are converted with the invariant culture, so a string 0.7 parses the same on
            // any locale. The defaults are 0.2 and 1400 tokens.
            double temperature = settings.ContainsKey("temperature")
                ? Convert.ToDouble(settings["temperature"],
                                   CultureInfo.InvariantCulture) : 0.2;
            int maxTokens = settings.ContainsKey("maxTokens")
                ? Convert.ToInt32(settings["maxTokens"],
                                  CultureInfo.InvariantCulture) : 1400;
            var body = new Dictionary<string, object>();
            body.Add("model",       model);
            body.Add("messages",    messages);
            body.Add("temperature", temperature);
            body.Add("max_tokens",  maxTokens);
            // With stream set to false, the whole answer arrives in one JSON body that PostChat
            // reads at once.
            body.Add("stream",      false);
            return await PostChat(endpoint, apiKey, body, model);
        }
        /// <summary>
        /// On success, returns ok, text, model and elapsed ms. A non-success status, an empty
        /// answer or any exception becomes an Error result instead of a throw.
        /// </summary>
        private async Task<Dictionary<string,object>> PostChat(
            Uri endpoint, string key,
            Dictionary<string, object> body,
            string model)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, endpoint))
                {
                    req.Headers.Authorization =
                        new AuthenticationHeaderValue("Bearer", key.Trim());
                    // Headers added without validation are skipped on rejection rather than
                    // throwing.
                    req.Headers.TryAddWithoutValidation("HTTP-Referer", "https://referer.example");
                    req.Headers.TryAddWithoutValidation("X-Title", "Galrivio");
                    req.Content = new StringContent(
                        json.Serialize(body), Encoding.UTF8, "application/json");
                    using (var resp = await http.SendAsync(req))
                    {
                        string text = await resp.Content.ReadAsStringAsync();
                        // Error bodies are cut to 240 characters, giving for example HTTP 500
                        // followed by the start of the body.
                        if (!resp.IsSuccessStatusCode)
                        {
                            string snippet = text ?? "";
                            if (snippet.Length > 240) snippet = snippet.Substring(0, 240);
                            return Error("HTTP " + (int)resp.StatusCode + ": " + snippet);
                        }
                        var data = json.DeserializeObject(text) as Dictionary<string, object>;
                        string answer = ExtractAnswer(data);
                        // A reply that parses but yields blank text from ExtractAnswer is treated
                        // as an error.
                        if (String.IsNullOrWhiteSpace(answer))
                        { return Error("The provider answered with an empty message."); }
                        // ms is measured from before the request was built, so it includes
                        // sending, waiting and reading the body.
                        return new Dictionary<string, object>
                        {
                            { "ok", true }, { "text", answer },
                            { "model", model }, { "ms", sw.ElapsedMilliseconds }
                        };
                    }
                }
            }
            catch (Exception error) { return Error(error.Message); }
        }
        /// <summary>
        /// Returns true once the page has a textarea chat box. Returns false when no web view
        /// exists, or after about 30 seconds (60 polls of 500 ms).
        /// </summary>
        private async Task<bool> WaitUntilReady()
        {
            if (duckCore == null) return false;
            string href = await EvalAsync(duckCore, "location.href || ''");
            // An empty href from a failed eval also triggers navigation.
            if (string.IsNullOrEmpty(href) ||
                href.IndexOf("duck.ai", StringComparison.OrdinalIgnoreCase) == -1)
            {
                UiDo(NavigateDuck);
                for (int i = 0; i < 60; i++)
                {
                    await Task.Delay(500);
                    string has = await EvalAsync(duckCore,
                        "!!document.querySelector('textarea')");
                    // Eval returns boolean true as the text true, so a substring test is enough.
                    if (!string.IsNullOrEmpty(has) &&
                        has.IndexOf("true", StringComparison.OrdinalIgnoreCase) != -1)
                        return true;
                }
                return false;
            }
            try
            {
                // Returns noeditor when there is no textarea. Otherwise it clicks the first button
                // whose aria-label starts with New Chat and returns fresh, or returns kept when
                // there is no such button.
                string result = await EvalAsync(duckCore,
                    "(function(){var has=!!document.querySelector('textarea');" +
                    "if(!has)return 'noeditor';" +
                    "var b=Array.prototype.slice.call(document.querySelectorAll('button'))" +
                    ".filter(function(x){return (x.getAttribute('aria-label')||'')" +
                    ".indexOf('New Chat')===0;})[0];" +
                    "if(b){b.click();return 'fresh';}return 'kept';})()");
                if (!string.IsNullOrEmpty(result) &&
                    result.IndexOf("noeditor", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    // A missing editor on the right page triggers a reload and the same 30-second
                    // poll.
                    UiDo(ReloadDuck);
                    for (int i = 0; i < 60; i++)
                    {
                        await Task.Delay(500);
                        string ready = await EvalAsync(duckCore,
                            "!!document.querySelector('textarea')");
                        if (!string.IsNullOrEmpty(ready) &&
                            ready.IndexOf("true", StringComparison.OrdinalIgnoreCase) != -1)
                            return true;
                    }
                    return false;
                }
                // After fresh or kept, the page gets 700 ms before ready is reported. An empty
                // result from a failed eval also lands here and counts as ready.
                await Task.Delay(700);
                return true;
            }
            catch { return true; }
        }
    }
}
