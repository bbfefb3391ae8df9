/*
 * Checks the queue and query paths of a shown ShellForm against local quiz pages. Each test seeds
 * the state with SET_STATE through HandleAsync, shows the form and waits for a view to be ready.
 * Work is then started either by a private call, as with RUN_QUEUE or a state holding a pending
 * query, or by posting __queue commands from the dashboard page. Results are read back from
 * state.json or from the dashboard's log text as JSON fragments. The assertions therefore depend
 * on the key order and compact form in which the state is written.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Galrivio.Tests
{
    public class QueueTests
    {
        [Fact]
        public void RunningTheQueueOpensEachSiteAndRecordsItsAnsweredQuestions()
        {
            // The page holds two question paragraphs, which the run should record as questions 2.
            using (Site site = new Site("<title>Quiz</title><p>What is 2 + 3?</p><p>What is 4 * 5?</p>"))
            using (Shell shell = new Shell())
            {
                // The item starts ready with zero questions, so status done and questions 2 can
                // only come from the run.
                var item = new Dictionary<string, object> { { "id", "q1" }, { "title", "Quiz" }, { "url", site.Url }, { "status", "ready" }, { "questions", 0 } };
                var state = new Dictionary<string, object> { { "version", 2 }, { "queue", new object[] { item } } };
                // The state is seeded before the form is shown, so the queue is already in place
                // when it starts.
                shell.Call<Dictionary<string, object>>("HandleAsync", new Dictionary<string, object> { { "type", "SET_STATE" }, { "state", state } });
                shell.Form.Show();
                Assert.True(shell.PumpUntil(() => shell.Field<object>("duckCore") != null));
                shell.Call<Dictionary<string, object>>("HandleAsync", new Dictionary<string, object> { { "type", "RUN_QUEUE" } });
                string stateFile = Path.Combine(shell.StateDir, "state.json");
                // The end of the run is judged from the file, where running false appears; the
                // wait allows up to 120 seconds.
                Assert.True(shell.PumpUntil(() => File.ReadAllText(stateFile).Contains("\"running\":false"), 120));
                string saved = File.ReadAllText(stateFile);
                Assert.Contains("\"status\":\"done\",\"questions\":2", saved);
                // total and done count the sites in the run, here the single queued item.
                Assert.Contains("\"total\":1,\"done\":1", saved);
                shell.Form.Close();
            }
        }
    

        /// <summary>
        /// Builds a SET_STATE whose state carries the given settings and a pending query with one
        /// user message and the literal url site.
        /// </summary>
        private static Dictionary<string, object> Query(Dictionary<string, object> settings, string question)
        {
            var query = new Dictionary<string, object> { { "status", "pending" }, { "url", "site" },
                { "messages", new object[] { new Dictionary<string, object> { { "role", "user" }, { "content", question } } } } };
            var state = new Dictionary<string, object> { { "version", 2 }, { "settings", settings }, { "query", query } };
            return new Dictionary<string, object> { { "type", "SET_STATE" }, { "state", state } };
        }

        [Fact]
        public void AQueryPlacedInTheStateIsAnsweredByItsRouteOrRefusedWithoutAKey()
        {
            using (Site site = new Site("<title>Quiz</title><p>What is 2 + 3?</p>"))
            using (Shell shell = new Shell(app: true))
            {
                shell.Form.Show();
                Assert.True(shell.PumpUntil(() => shell.Eval("typeof galrivio") == "\"object\""));
                // The site is opened before any query is placed in the state.
                shell.Call<Dictionary<string, object>>("HandleAsync", new Dictionary<string, object> { { "type", "OPEN_SITE" }, { "url", site.Url } });
                // A routing of role: groq with no providers entry gives the missing-key error for
                // groq in the log.
                shell.Call<Dictionary<string, object>>("HandleAsync", Query(new Dictionary<string, object> { { "routing", "role: groq" } }, "What is 3 + 4?"));
                Assert.True(shell.PumpUntil(() => shell.Eval("document.getElementById('log').textContent").Contains("GP_ERROR: Set your groq API key")));
                // With empty settings no route names a provider, and the answer 7 still arrives as
                // a GP_RESULT.
                shell.Call<Dictionary<string, object>>("HandleAsync", Query(new Dictionary<string, object>(), "What is 3 + 4?"));
                Assert.True(shell.PumpUntil(() => shell.Eval("document.getElementById('log').textContent").Contains("GP_RESULT: {\\\"ok\\\":true,\\\"text\\\":\\\"7\\\"")));
                // A role: <provider> query goes to the provider with that entry's base, model and key.
                var openai = new Dictionary<string, object> { { "base", ProviderTests.StartProvider() }, { "model", "m2" }, { "key", "sk-x1" } };
                shell.Call<Dictionary<string, object>>("HandleAsync", Query(new Dictionary<string, object> { { "routing", "role: openai" },
                    { "providers", new Dictionary<string, object> { { "openai", openai } } } }, "What is 20 + 5?"));
                // The reply names m2, the model from the openai entry under providers, beside the
                // answer 25.
                Assert.True(shell.PumpUntil(() => shell.Eval("document.getElementById('log').textContent").Contains("GP_RESULT: {\\\"ok\\\":true,\\\"text\\\":\\\"25\\\",\\\"model\\\":\\\"m2\\\"")));
                shell.Form.Close();
            }
        }
    

        [Fact]
        public void TheDashboardsQueueCommandsPauseBetweenSitesAndStartTheRest()
        {
            using (Site first = new Site("<title>One</title><p>What is 1 + 1?</p>"))
            using (Site second = new Site("<title>Two</title><p>What is 2 + 2?</p>"))
            using (Shell shell = new Shell(app: true))
            {
                // Two ready items on separate sites let the run be paused between them.
                var queue = new object[] {
                    new Dictionary<string, object> { { "id", "q1" }, { "url", first.Url }, { "status", "ready" } },
                    new Dictionary<string, object> { { "id", "q2" }, { "url", second.Url }, { "status", "ready" } } };
                shell.Call<Dictionary<string, object>>("HandleAsync", new Dictionary<string, object> { { "type", "SET_STATE" },
                    { "state", new Dictionary<string, object> { { "version", 2 }, { "queue", queue } } } });
                shell.Form.Show();
                Assert.True(shell.PumpUntil(() => shell.Eval("typeof galrivio") == "\"object\""));
                string stateFile = Path.Combine(shell.StateDir, "state.json");
                // Queue commands are posted with a __queue key, not the __galrivio envelope that
                // carries dashboard messages.
                shell.Eval("chrome.webview.postMessage({__queue:'start'})");
                // Seeing q1 in the answering status shows that the run has started before pause is
                // sent.
                Assert.True(shell.PumpUntil(() => File.ReadAllText(stateFile).Contains("\"id\":\"q1\",\"url\":\"" + first.Url + "\",\"status\":\"answering\"")));
                shell.Eval("chrome.webview.postMessage({__queue:'pause'})");
                Assert.True(shell.PumpUntil(() => File.ReadAllText(stateFile).Contains("\"running\":false"), 120));
                // Pause takes effect between sites: the first site still finishes, giving done 1
                // of total 2, and q2 stays ready.
                Assert.Contains("\"total\":2,\"done\":1", File.ReadAllText(stateFile));
                Assert.Contains("\"id\":\"q2\",\"url\":\"" + second.Url + "\",\"status\":\"ready\"", File.ReadAllText(stateFile));
                // Starting again runs only the remaining ready item, so the new run counts total
                // 1.
                shell.Eval("chrome.webview.postMessage({__queue:'start'})");
                Assert.True(shell.PumpUntil(() => File.ReadAllText(stateFile).Contains("\"total\":1,\"done\":1"), 120));
                Assert.Contains("\"id\":\"q2\",\"url\":\"" + second.Url + "\",\"status\":\"done\"", File.ReadAllText(stateFile));
                shell.Form.Close();
            }
        }
    }
}
