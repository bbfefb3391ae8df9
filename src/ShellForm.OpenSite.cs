/*
 * Opens a site in the local Chrome over its debugging protocol and gets the page-side script to
 * show its panel. The steps are: connect to a tab, enable the Page and Runtime domains, register
 * the helper script, navigate and wait for load if needed, run the script in the current document,
 * record the URL and title, start polling, then ask the page to open. A nested handler passes a
 * captured page message to HandleAsync and sends the reply back to the page under the same id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace Galrivio {
internal sealed partial class ShellForm : Form {
 private async Task<bool> OpenSiteInChrome(string url) {
  // The gate holds for the whole sequence, and the finally block releases it on every early return
  // or exception.
  await cdpGate.WaitAsync();
  try {
   try {
   LogMsg("OpenSiteInChrome " + url);
   if (!await EnsureChromeAsync()) { LogMsg("OpenSiteInChrome: browser unavailable"); return false; }
   Dictionary<string, object> target = await FindOrCreateTarget(url);
   if (target == null || !await CdpConnect(target)) {
    LogMsg("OpenSiteInChrome: connect failed");
    return false;
   }
   await CdpSend("Page.enable", null);
   await CdpSend("Runtime.enable", null);
   Dictionary<string, object> scriptArgs = new Dictionary<string, object>();
   scriptArgs.Add("source", siteScript);
   // Registration only covers documents created afterwards, which is why the script is also
   // evaluated directly once loading is done.
   await CdpSend("Page.addScriptToExecuteOnDocumentCreated", scriptArgs);
   string currentUrl = await CdpEvalString("location.href");
   if (!string.Equals(currentUrl, url, StringComparison.OrdinalIgnoreCase)) {
    cdpLoadWaiter = new TaskCompletionSource<bool>();
    Dictionary<string, object> navigateArgs = new Dictionary<string, object>();
    navigateArgs.Add("url", url);
    await CdpSend("Page.navigate", navigateArgs);
    // No error is raised on timeout, so the steps after this run even on a page that is still
    // loading.
    await WaitReady(45000);
   }
   await CdpEvalValue(siteScript);
   cdpUrl = await CdpEvalString("location.href");
   cdpTitle = await CdpEvalString("document.title || ''");
   StartPollLoop();
   ThreadPool.QueueUserWorkItem(delegate { CdpPollLoop(); });
   await Task.Delay(1100);
   Dictionary<string, object> askArgs = new Dictionary<string, object>();
   askArgs.Add("type", "GP_OPEN");
   Dictionary<string, object> siteReply = await AskSite(askArgs, 15000);
   // A null reply, a missing "ok" key or an "ok" of false all count as the panel not being opened.
   bool panelOpened = siteReply != null && siteReply.ContainsKey("ok") && Convert.ToBoolean(siteReply["ok"], CultureInfo.InvariantCulture);
   LogMsg("OpenSiteInChrome panel=" + panelOpened);
   return panelOpened;
   } catch (Exception a) { LogMsg("OpenSiteInChrome failed: " + a.Message); return false; }
  } finally { cdpGate.Release(); }
 }
 private async Task WaitReady(int timeoutMs) {
  Stopwatch stopwatch = Stopwatch.StartNew();
  while (stopwatch.ElapsedMilliseconds < timeoutMs) {
   // This checks about every 400 ms, so 45000 ms allows roughly a hundred checks before giving up
   // silently.
   string readyState = await CdpEvalString("document.readyState");
   if (readyState == "complete") return;
   await Task.Delay(400);
  }
 }
 private sealed class AiChatHandler {
  public int capturedId;
  public Dictionary<string, object> capturedMsg;
  public ShellForm form;
  public async Task HandleAsync() {
   Dictionary<string, object> reply = await form.HandleAsync(capturedMsg);
   // When the reply has no "ok" entry, "?" is logged.
   form.LogMsg("SiteMsg -> ok=" + (reply != null && reply.ContainsKey("ok") ? Convert.ToString(reply["ok"]) : "?") + " err=" + (reply != null ? Str(reply, "error", "") : ""));
   Dictionary<string, object> payload = new Dictionary<string, object>();
   // The page uses this id to match the reply to its original message.
   payload.Add("id", capturedId);
   payload.Add("res", reply);
   await form.CdpEvalValue(form.HostMsgExpr(payload));
  }
 }
}
}
