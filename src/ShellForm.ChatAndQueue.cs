using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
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
        private async Task<Dictionary<string, object>> DdgChat(Dictionary<string, object> settings, object messages)
        {
            var sb = new StringBuilder();
            var enumerable = messages as System.Collections.IEnumerable;
            if (enumerable != null)
            {
                foreach (var item in enumerable)
                {
                    var msg = item as Dictionary<string, object>;
                    if (msg == null) continue;
                    var role = Str(msg, "role", "user");
                    var content = Str(msg, "content", "");
                    if (role == "system") sb.AppendLine(content);
                    else if (role == "assistant") sb.AppendLine("Assistant: " + content);
                    else sb.AppendLine("User: " + content);
                }
            }
            var prompt = sb.ToString().Trim();
            if (prompt.Length == 0) return Error("No messages supplied");
            if (prompt.Length > 14000) prompt = prompt.Substring(0, 14000);
            var t0 = Stopwatch.StartNew();
            try
            {
                bool ready = await WaitUntilReady();
                LogMsg("DuckReady=" + ready + " after " + t0.ElapsedMilliseconds + "ms");
                if (!ready) return Error("Duck.ai did not load in the helper pane");
                string ddgScript = "(async function(prompt){"
                    + "var sleep=function(ms){return new Promise(function(r){setTimeout(r,ms);});};"
                    + "var ta=null;for(var i=0;i<40&&!ta;i++){ta=document.querySelector('textarea');if(!ta)await sleep(300);}"
                    + "if(!ta)return JSON.stringify({ok:false,error:'duck.ai editor missing'});"
                    + "var setter=Object.getOwnPropertyDescriptor(HTMLTextAreaElement.prototype,'value').set;"
                    + "setter.call(ta,prompt);"
                    + "ta.dispatchEvent(new Event('input',{bubbles:true}));await sleep(350);"
                    + "var ask=null;var btns=Array.prototype.slice.call(document.querySelectorAll('button[type=\"submit\"]'));"
                    + "for(var j=0;j<btns.length;j++){if(!btns[j].disabled){ask=btns[j];break;}}"
                    + "if(!ask)return JSON.stringify({ok:false,error:'Ask button disabled'});ask.click();"
                    + "var marker=prompt.replace(/\\s+/g,' ').trim().slice(0,44);var t0=Date.now();var duckAt=0;"
                    + "while(Date.now()-t0<150000){await sleep(600);"
                    + "var flat=((document.body.innerText||'').replace(/\\r/g,'')).replace(/\\s+/g,' ');var pos=flat.lastIndexOf(marker);if(pos===-1)continue;"
                    + "var tail=flat.slice(pos);var d=tail.indexOf('Duck.ai said');if(d===-1)continue;if(!duckAt)duckAt=Date.now();"
                    + "if(tail.indexOf('2nd Opinion')!==-1)break;if(Date.now()-duckAt>25000)break;}"
                    + "await sleep(900);"
                    + "var raw=(document.body.innerText||'').replace(/\\r/g,'');"
                    + "var lines=raw.split('\\n').map(function(s){return s.trim();});"
                    + "var you=-1;for(var y=lines.length-1;y>=0;y--){if(lines[y]==='You said'){you=y;break;}}"
                    + "var at=-1;for(var k=(you===-1?0:you);k<lines.length;k++){if(lines[k]==='Duck.ai said'){at=k;break;}}"
                    + "if(at===-1)return JSON.stringify({ok:false,error:'no reply for this prompt yet'});"
                    + "var j=at+1;while(j<lines.length&&!lines[j])j++;var label=lines[j]||'';if(label&&!/\\.$/.test(label))j++;"
                    + "var body=[];for(;j<lines.length;j++){if(lines[j]==='2nd Opinion')break;body.push(lines[j]);}"
                    + "var text=body.join('\\n').trim();if(!text)return JSON.stringify({ok:false,error:'empty reply'});"
                    + "return JSON.stringify({ok:true,text:text});})("
                    + json.Serialize(prompt) + ")";
                LogMsg("DdgChat eval start");
                Dictionary<string, object> parsed = await EvalJson(duckCore, ddgScript);
                LogMsg("DdgChat eval done " + t0.ElapsedMilliseconds + "ms parsed=" + (parsed != null));
                if (parsed == null) return Error("Duck.ai reply was unreadable");
                bool ok = parsed.ContainsKey("ok") && Convert.ToBoolean(parsed["ok"], CultureInfo.InvariantCulture);
                if (!ok) return Error(Str(parsed, "error", "Duck.ai failed"));
                string text = Str(parsed, "text", "");
                if (text.Length == 0) return Error("Duck.ai returned an empty answer");
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "text", text },
                    { "model", "duck.ai" },
                    { "provider", "duckduckgo" },
                    { "ms", t0.ElapsedMilliseconds }
                };
            }
            catch (Exception ex)
            {
                return Error(ex.Message);
            }
        }

        // Ask about the current screen. In Duck.ai mode it reads the page's visible question text and sends it to Duck.ai.
        // Duck.ai has no image input, so for vision an API provider (and its model) must be set; the captured screenshot is
        // then attached to the request.
        private async Task<Dictionary<string, object>> ScreenshotAsk()
        {
            if (!CdpConnected()) return Error("browser not connected — open a site first");
            var settings = SettingsSnapshot();
            string provider = Str(settings, "provider", "duck");
            string model = Str(settings, "model", "");
            var ask = Stopwatch.StartNew();
            byte[] png = await CdpScreenshot();
            if (png == null || png.Length == 0) return Error("screenshot failed");
            LogMsg("ScreenshotAsk captured " + png.Length + " bytes provider=" + provider);
            if (provider == "duck" || provider == "")
            {
                string pageTextStr = await CdpEvalString("(function(){try{var f=document.querySelector(\"input[type='text'],input:not([type]),input[type='number'],textarea,[contenteditable='true'],input[type='radio']\");"
                    + "function vis(e){var r=e.getBoundingClientRect();return r.width>0&&r.height>0&&getComputedStyle(e).visibility!=='hidden';}"
                    + "if(f){var anc=f.parentElement;while(anc){var t=(anc.innerText||'').replace(/\\s+/g,' ').trim();if(t.length>=500&&t.length<=6000)return t;anc=anc.parentElement;}}"
                    + "var b=(document.body?document.body.innerText:'').replace(/\\s+/g,' ');var q=b.indexOf('?');return q===-1?b:b.slice(Math.max(0,q-1800),q+1800);}catch(e){return '';}})()");
                if (string.IsNullOrWhiteSpace(pageTextStr)) return Error("no page text to ask with");
                if (pageTextStr.Length > 6000) pageTextStr = pageTextStr.Substring(0, 6000);
                var msgs = new object[]
                {
                    new Dictionary<string, object>{
                        { "role", "system" },
                        { "content", "You answer homework questions. Reply with ONLY the exact answer (just the answer text or number, no explanation)." }
                    },
                    new Dictionary<string, object>{
                        { "role", "user" },
                        { "content", "Read the homework question visible in this screenshot. Reply with ONLY the exact answer (just the answer text or number, no explanation, no quotes). If it is multiple choice, reply with the exact option text.\n\nPage text:\n" + pageTextStr }
                    }
                };
                var d = await DdgChat(settings, msgs);
                if (d == null || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"], CultureInfo.InvariantCulture))
                    return d ?? Error("Duck.ai failed");
                string duckText = Str(d, "text", "").Trim();
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "text", duckText },
                    { "via", "page-text" },
                    { "ms", ask.ElapsedMilliseconds }
                };
            }
            else
            {
                string baseUrl = Str(settings, "baseUrl", "");
                if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = Str(settings, "base", "");
                string apiKey = Str(settings, "apiKey", "");
                if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = DefaultBase(provider);
                if (string.IsNullOrWhiteSpace(apiKey)) return Error("Add an API key in Models to use vision, or switch the engine to Duck.ai.");
                if (string.IsNullOrWhiteSpace(model)) model = DefaultModel(provider);
                Uri endpoint;
                if (!Uri.TryCreate(baseUrl.TrimEnd('/') + "/chat/completions", UriKind.Absolute, out endpoint))
                    return Error("That base URL is not a valid address.");
                string dataUrl = "data:image/png;base64," + Convert.ToBase64String(png);
                var messages = new object[]
                {
                    new Dictionary<string, object>{
                        { "role", "user" },
                        { "content", new object[]{
                            new Dictionary<string, object>{ { "type", "text" }, { "text", "Read the homework question visible in this screenshot. Reply with ONLY the exact answer (just the answer text or number, no explanation, no quotes). If it is multiple choice, reply with the exact option text." } },
                            new Dictionary<string, object>{ { "type", "image_url" }, { "image_url", new Dictionary<string, object>{ { "url", dataUrl } } } }
                        }}
                    }
                };
                var payload = new Dictionary<string, object>
                {
                    { "model", model },
                    { "messages", messages },
                    { "temperature", 0 },
                    { "max_tokens", 200 },
                    { "stream", false }
                };
                var parsed = await PostChat(endpoint, apiKey, payload, model);
                if (parsed != null && parsed.ContainsKey("ok") && Convert.ToBoolean(parsed["ok"], CultureInfo.InvariantCulture))
                {
                    parsed["via"] = "vision";
                    return parsed;
                }
                string apiErr = parsed != null ? Str(parsed, "error", "") : "";
                return Error(apiErr + " (use a vision model like gpt-4o-mini, or Duck.ai page-text mode)");
            }
        }

        // Work through the queue one site at a time: open each site, run the site flow on it and record the questions it
        // returns. Only one run at a time; pausable between sites.
        private async Task RunQueue(Dictionary<string, object> state)
        {
            if (queueRunning) return;
            queueRunning = true;
            queuePaused = false;
            // Kept outside the try, so a run that fails is still recorded as stopped.
            Dictionary<string, object> data = null, flow = null, current = null;
            try
            {
                data = ReadState();
                if (data == null) return;
                var rawQueue = data.ContainsKey("queue") ? data["queue"] as System.Collections.ArrayList : null;
                if (rawQueue == null || rawQueue.Count == 0) return;
                var queue = rawQueue.OfType<Dictionary<string, object>>()
                    .Where(q => !string.Equals(Str(q, "status", ""), "done", StringComparison.OrdinalIgnoreCase)).ToList();
                if (queue.Count == 0) return;
                flow = new Dictionary<string, object>
                {
                    { "running", true },
                    { "startedAt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                    { "total", queue.Count },
                    { "done", 0 }
                };
                data["flow"] = flow;
                WriteState(data);
                foreach (var q in queue)
                {
                    if (queuePaused) break;
                    var site = Str(q, "url", "");
                    if (string.IsNullOrWhiteSpace(site)) continue;
                    q["status"] = "answering";
                    current = q;
                    WriteState(data);
                    await OpenSiteInChrome(site);
                    var bag = new Dictionary<string, object>();
                    bag["type"] = "GP_RUN";
                    bag["mode"] = "auto";
                    var result = await AskSite(bag, 300000);
                    bool ok = result != null && result.ContainsKey("ok") && Convert.ToBoolean(result["ok"], CultureInfo.InvariantCulture);
                    q["status"] = ok ? "done" : "error";
                    if (ok && result.ContainsKey("questions")) q["questions"] = result["questions"];
                    flow["done"] = Convert.ToInt32(flow["done"], CultureInfo.InvariantCulture) + 1;
                    WriteState(data);
                    await Task.Delay(1000);
                }
                flow["running"] = false;
                data["flow"] = flow;
                WriteState(data);
            }
            catch (Exception ex)
            {
                LogMsg("RunQueue failed: " + ex.Message);
                if (flow != null) { flow["running"] = false; if (current != null && Str(current, "status", "") == "answering") current["status"] = "error"; WriteState(data); }
            }
            finally
            {
                queueRunning = false;
            }
        }
    }
}
