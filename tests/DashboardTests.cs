/*
 * Drives the real dashboard inside a shown ShellForm and checks two end-to-end paths. Settings
 * submitted from the dashboard page end up in state.json and come back to the page as a
 * GP_SETTINGS log line. An OPEN_SITE request opens a site in the browser on DevTools port 9333,
 * shows a panel there, and answers that page's messages. Both tests first pump the UI loop until
 * the page's galrivio object exists. Every wait goes through Shell.PumpUntil, so an Assert.True
 * fails after its timeout instead of hanging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Xunit;

namespace Galrivio.Tests
{
    public class DashboardTests
    {
        [Fact]
        public void SettingsSavedInTheDashboardAreStoredAndBroadcastBackToIt()
        {
            using (Shell shell = new Shell(route: "settings", app: true))
            {
                shell.Form.Show();
                // Eval returns the JSON form of the result. A loaded bridge therefore yields
                // "object" with its quotes, while a page without it yields the quoted undefined
                // and the wait goes on.
                Assert.True(shell.PumpUntil(() => shell.Eval("typeof galrivio") == "\"object\""));
                shell.Eval("document.getElementById('ping').click()");
                // The log text comes back as a JSON string, so the quotes in the reply appear
                // escaped in the expected fragment.
                Assert.True(shell.PumpUntil(() => shell.Eval("document.getElementById('log').textContent").Contains("PING: {\\\"ok\\\":true,\\\"pong\\\"")));
                // requestSubmit fires the form's submit event, unlike submit(), so the dashboard's
                // own save handler runs with the three filled fields.
                shell.Eval("var f=document.getElementById('settings-form');f.model.value='local-model';" +
                    "f.baseUrl.value='http://127.0.0.1:8799/v1';f.apiKey.value='sk-local';f.requestSubmit()");
                string stateFile = Path.Combine(shell.StateDir, "state.json");
                // state.json may not exist until the first save, so File.Exists is checked before
                // the file is read.
                Assert.True(shell.PumpUntil(() => File.Exists(stateFile) && File.ReadAllText(stateFile).Contains("\"baseUrl\":\"http://127.0.0.1:8799/v1\"")));
                Assert.True(shell.PumpUntil(() => shell.Eval("document.getElementById('log').textContent").Contains("GP_SETTINGS: {")));
                shell.Form.Close();
            }
        }

        [Fact]
        public void ASiteOpenedFromTheDashboardGetsThePanelThatAnswersTheHost()
        {
            // The using blocks dispose the shell first and the site second, so the browser and
            // page outlive the form.
            using (Site site = new Site("<title>Quiz</title><p>What is 2 + 3?</p>"))
            using (Shell shell = new Shell(app: true))
            {
                shell.Form.Show();
                Assert.True(shell.PumpUntil(() => shell.Eval("typeof galrivio") == "\"object\""));
                // The tab on the site's host is driven, not another http tab listed before it.
                string onHost = site.Url + "?tab", other = site.Url.Replace("127.0.0.1", "localhost");
                // Both tabs are opened through the DevTools /json/new endpoint with PUT. The first
                // shares the site's host and only adds a query. The second reaches the same port
                // under localhost, a different host.
                foreach (string tab in new[] { onHost, other })
                    new WebClient().UploadString("http://127.0.0.1:9333/json/new?" + Uri.EscapeDataString(tab), "PUT", "");
                // The panel's display shows that the site ran the injected script and answered
                // GP_OPEN and then GP_TOGGLE.
                shell.Eval("galrivio.send({type:'OPEN_SITE',url:'" + site.Url + "'}).then(function(r){window.opened=JSON.stringify(r);})");
                // This wait allows 90 seconds instead of the default 40, because it covers the
                // browser navigation as well as the replies.
                Assert.True(shell.PumpUntil(() => shell.Eval("window.opened||''").Contains("\\\"ok\\\":true"), 90));
                // CdpEvalString evaluates in the site's tab, where the panel's inline display of
                // block shows it is open.
                Assert.Equal("block", shell.Call<string>("CdpEvalString", "document.getElementById('gp-panel').style.display"));
                // The other tab is still listed while the ?tab URL is not, which shows that the
                // tab on the site's host was navigated and the other was left alone.
                string tabs = new WebClient().DownloadString("http://127.0.0.1:9333/json/list");
                Assert.Contains(other, tabs);
                Assert.DoesNotContain(onHost, tabs);
                // A page message whose handling fails gets an error reply, and the next is still answered.
                shell.Call<Dictionary<string, object>>("HandleAsync", new Dictionary<string, object> { { "type", "SET_STATE" },
                    { "state", new Dictionary<string, object> { { "version", 2 } } } });
                // Both sends run in one evaluation that ends in an empty string, so CdpEvalString
                // gets a string result.
                shell.Call<string>("CdpEvalString", "__GP_HOST__.send({type:'REPORT',report:{stats:{answers:'1 of 2'}}}).then(function(r){window.reported=r.ok;});" +
                    "__GP_HOST__.send({type:'PING'}).then(function(r){window.pinged=r.ok;}); ''");
                Assert.True(shell.PumpUntil(() => shell.Call<string>("CdpEvalString", "String(window.pinged)") == "true", 20));
                // reported is read only after pinged is true, so the earlier REPORT reply is
                // expected to have arrived by then.
                Assert.Equal("false", shell.Call<string>("CdpEvalString", "String(window.reported)"));
                shell.Eval("galrivio.send({type:'TOGGLE_PANEL_ACTIVE'}).then(function(r){window.toggled=r.ok;})");
                Assert.True(shell.PumpUntil(() => shell.Eval("window.toggled") == "true"));
                // After TOGGLE_PANEL_ACTIVE the same element's inline display is none.
                Assert.Equal("none", shell.Call<string>("CdpEvalString", "document.getElementById('gp-panel').style.display"));
                shell.Form.Close();
            }
        }
    }
}
