/*
 * Drives one browser page over a DevTools protocol WebSocket. FindOrCreateTarget picks a page
 * target from the debugging endpoint or opens a new one, and CdpConnect opens a socket to it and
 * starts CdpReceiveLoop in the background. CdpSend registers a completion source in cdpPending
 * under a new id, sends the command and waits for the receive loop to complete it. The receive
 * loop also completes cdpLoadWaiter on page load events. CdpEvalValue and CdpEvalString wrap
 * Runtime.evaluate and turn every failure into null or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Galrivio {
  internal sealed partial class ShellForm : Form {
    // ===== CDP WebSocket channel =====

    async Task<Dictionary<string, object>> FindOrCreateTarget(string url) {
      // GET /json/list first for a page with the same URL or host; only when none is found, PUT /json/new.
      List<object> targets = await CdpListTargets();
      string host = "";
      // A relative or malformed url leaves host empty, which turns off the host rule below.
      try { host = new Uri(url).Host; } catch { }
      Dictionary<string, object> match = null, anyPage = null;
      if (targets != null) {
        foreach (object o in targets) {
          Dictionary<string, object> t = o as Dictionary<string, object>;
          if (t == null) continue;
          string type = Str(t, "type", "");
          if (type != "page") continue;
          string tu = Str(t, "url", "");
          // An exact case-insensitive url match returns at once, ahead of any earlier candidate.
          if (string.Equals(tu, url, StringComparison.OrdinalIgnoreCase)) { return t; }
          if (match == null && !string.IsNullOrEmpty(host) && tu.IndexOf(host, StringComparison.OrdinalIgnoreCase) != -1) { match = t; }
          if (anyPage == null && tu.StartsWith("http", StringComparison.OrdinalIgnoreCase)) { anyPage = t; }
        }
      }
      // Any other http page serves only when no page is on the requested host.
      if (match == null) { match = anyPage; }
      // The PUT below runs only when no page target qualifies.
      if (match != null) { return match; }
      // fallback: PUT /json/new?<url>
      using (HttpResponseMessage response = await http.PutAsync("http://127.0.0.1:" + CdpPort + "/json/new?" + Uri.EscapeDataString(url), null)) {
        string body = await response.Content.ReadAsStringAsync();
        // The reply body describes the new target, including its webSocketDebuggerUrl.
        return json.Deserialize<Dictionary<string, object>>(body);
      }
    }

    async Task<bool> CdpConnect(Dictionary<string, object> target) {
      string targetId = Str(target, "id", "");
      string webSocketUrl = Str(target, "webSocketDebuggerUrl", "");
      if (string.IsNullOrEmpty(webSocketUrl)) return false;
      // An open socket to the same target id is reused, so no second receive loop starts.
      if (CdpConnected() && string.Equals(cdpTargetId, targetId, StringComparison.Ordinal)) return true;
      // Aborting the old socket makes any receive pending on it fail, which ends its loop.
      try { if (cdpWs != null) cdpWs.Abort(); } catch { }
      cdpWs = new ClientWebSocket();
      try { cdpWs.Options.KeepAliveInterval = TimeSpan.FromSeconds(15); } catch { }
      try {
        await cdpWs.ConnectAsync(new Uri(webSocketUrl), CancellationToken.None);
      } catch (Exception ex) {
        LogMsg("cdp connect failed: " + ex.Message);
        return false;
      }
      cdpTargetId = targetId;
      LogMsg("cdp connected target=" + targetId);
      // The loop runs unawaited and is the only code that completes cdpPending entries and
      // cdpLoadWaiter.
      Task.Run(new Func<Task>(CdpReceiveLoop));
      return true;
    }

    async Task CdpReceiveLoop() {
      byte[] buffer = new byte[65536];
      StringBuilder messageBuilder = new StringBuilder();
      // The Decoder keeps a partial multibyte sequence between receives, so a UTF-8 character
      // split across frames still decodes correctly.
      Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
      // The buffer is sized for a full 65536-byte receive, so GetChars cannot overflow it.
      char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
      try {
        while (cdpWs != null && cdpWs.State == WebSocketState.Open) {
          WebSocketReceiveResult receiveResult = await cdpWs.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
          if (receiveResult.MessageType == WebSocketMessageType.Close) break;
          int charCount = utf8Decoder.GetChars(buffer, 0, receiveResult.Count, chars, 0);
          messageBuilder.Append(chars, 0, charCount);
          // Frames accumulate until the last fragment of a message arrives.
          if (!receiveResult.EndOfMessage) continue;
          string messageText = messageBuilder.ToString();
          messageBuilder.Clear();
          Dictionary<string, object> message;
          try { message = json.Deserialize<Dictionary<string, object>>(messageText); }
          catch { continue; }
          if (message == null) continue;
          // A load event completes whichever waiter is current. With no waiter set, the event is
          // dropped.
          if (message.ContainsKey("method") && Convert.ToString(message["method"]) == "Page.loadEventFired") {
            TaskCompletionSource<bool> waiter = cdpLoadWaiter;
            if (waiter != null) {
              try { waiter.TrySetResult(true); } catch { }
            }
          } else if (message.ContainsKey("id")) {
            int messageId = Convert.ToInt32(message["id"], CultureInfo.InvariantCulture);
            TaskCompletionSource<Dictionary<string, object>> pendingResult;
            // A reply whose id has no entry, for example after a timeout, is ignored.
            bool pending;
            lock (cdpPending) { pending = cdpPending.TryGetValue(messageId, out pendingResult); cdpPending.Remove(messageId); }
            if (pending) {
              Dictionary<string, object> response = message.ContainsKey("result") ? message["result"] as Dictionary<string, object> : null;
              // An error reply becomes {"error": message}. A reply with neither result nor error
              // completes as an empty dictionary.
              if (response == null && message.ContainsKey("error")) {
                response = new Dictionary<string, object>();
                response.Add("error", Convert.ToString(((Dictionary<string, object>)message["error"])["message"]));
              }
              pendingResult.TrySetResult(response ?? new Dictionary<string, object>());
            }
          }
        }
      } catch { }
    }

    async Task<Dictionary<string, object>> CdpSend(string method, Dictionary<string, object> parameters, int timeoutMs = 120000) {
      if (!CdpConnected()) {
        Dictionary<string, object> errorResult = new Dictionary<string, object>();
        errorResult.Add("error", "cdp not connected");
        return errorResult;
      }
      // The entry is registered before sending, so even a very fast reply finds it.
      int commandId = Interlocked.Increment(ref cdpSeq);
      TaskCompletionSource<Dictionary<string, object>> responseSource = new TaskCompletionSource<Dictionary<string, object>>();
      lock (cdpPending) cdpPending[commandId] = responseSource;
      Dictionary<string, object> message = new Dictionary<string, object>();
      message.Add("id", commandId);
      message.Add("method", method);
      message.Add("params", parameters ?? new Dictionary<string, object>());
      byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(message));
      try {
        lock (cdpSendLock) {
          // ClientWebSocket allows only one send at a time, so sends are serialized under the lock
          // with a blocking Wait.
          cdpWs.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }
      } catch (Exception ex) {
        lock (cdpPending) cdpPending.Remove(commandId);
        return new Dictionary<string, object> { { "error", ex.Message } };
      }
      // The command waits up to timeoutMs, two minutes unless the caller gives less.
      Task completedTask = await Task.WhenAny(responseSource.Task, Task.Delay(timeoutMs));
      lock (cdpPending) cdpPending.Remove(commandId);
      if (completedTask != responseSource.Task) {
        Dictionary<string, object> timeoutResult = new Dictionary<string, object>();
        timeoutResult.Add("error", "cdp timeout: " + method);
        return timeoutResult;
      }
      return responseSource.Task.Result;
    }

    async Task<object> CdpEvalValue(string expression) {
      Dictionary<string, object> arguments = new Dictionary<string, object>();
      arguments.Add("expression", expression);
      // awaitPromise waits for a returned promise to resolve. returnByValue returns the result as
      // a JSON value, not a remote object handle.
      arguments.Add("awaitPromise", true);
      arguments.Add("returnByValue", true);
      arguments.Add("userGesture", true);
      Dictionary<string, object> response = await CdpSend("Runtime.evaluate", arguments);
      if (response == null) return null;
      if (response.ContainsKey("error")) {
        LogMsg("CdpEval error: " + Convert.ToString(response["error"]));
        return null;
      }
      Dictionary<string, object> resultObject = response.ContainsKey("result") ? response["result"] as Dictionary<string, object> : null;
      if (resultObject == null) return null;
      // A script that throws is logged, with the details cut to 300 characters, and yields null.
      if (response.ContainsKey("exceptionDetails") && response["exceptionDetails"] != null) {
        string details = json.Serialize(response["exceptionDetails"]);
        LogMsg("CdpEval exception: " + details.Substring(0, Math.Min(300, details.Length)));
        return null;
      }
      object value;
      // A result with no value, such as undefined, yields null.
      return resultObject.TryGetValue("value", out value) ? value : null;
    }

    async Task<string> CdpEvalString(string expression) {
      object rawValue = await CdpEvalValue(expression);
      if (rawValue == null) return "";
      string textValue = rawValue as string;
      // Non-string values are serialized, so the number 3 becomes "3" and an object becomes JSON
      // text. A null result returns "".
      return textValue != null ? textValue : json.Serialize(rawValue);
    }
  }
}
