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
            using (Site site = new Site("<title>Quiz</title><p>What is 2 + 3?</p><p>What is 4 * 5?</p>"))
            using (Shell shell = new Shell())
            {
                var item = new Dictionary<string, object> { { "id", "q1" }, { "title", "Quiz" }, { "url", site.Url }, { "status", "ready" }, { "questions", 0 } };
                var state = new Dictionary<string, object> { { "version", 2 }, { "queue", new object[] { item } } };
                shell.Call<Dictionary<string, object>>("HandleAsync", new Dictionary<string, object> { { "type", "SET_STATE" }, { "state", state } });
                shell.Form.Show();
                Assert.True(shell.PumpUntil(() => shell.Field<object>("duckCore") != null));
                shell.Call<Dictionary<string, object>>("HandleAsync", new Dictionary<string, object> { { "type", "RUN_QUEUE" } });
                string stateFile = Path.Combine(shell.StateDir, "state.json");
                Assert.True(shell.PumpUntil(() => File.ReadAllText(stateFile).Contains("\"running\":false"), 120));
                string saved = File.ReadAllText(stateFile);
                Assert.Contains("\"status\":\"done\",\"questions\":2", saved);
                Assert.Contains("\"total\":1,\"done\":1", saved);
                shell.Form.Close();
            }
        }
    }
}
