/*
 * Runs the chat messages against a local provider program on a free loopback port and, with no
 * provider set, against the offscreen chat view. Ask first applies a PATCH_SETTINGS and then sends
 * a one-message chat of the given type. Both go through ShellForm's private HandleAsync with the
 * UI loop pumped. Settings changes therefore live only in that Shell's own state folder.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Galrivio.Tests
{
    public class ProviderTests
    {
        private static Dictionary<string, object> Msg(string type, string key, object value)
        {
            return new Dictionary<string, object> { { "type", type }, { key, value } };
        }

        // The provider stand-in on a free port of this machine; the settings point the shell at it.
        internal static string StartProvider()
        {
            // Binding port 0 lets the OS choose a free port. The probe is stopped so the provider
            // can bind that same number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            // The background thread does not keep the test process alive. The 300 ms sleep gives
            // the provider time to listen before the first request.
            new Thread(() => Galrivio.Stubs.Provider.Main(new[] { port })) { IsBackground = true }.Start();
            Thread.Sleep(300);
            return "http://127.0.0.1:" + port + "/v1";
        }

        private static Dictionary<string, object> Ask(Shell shell, Dictionary<string, object> patch, string type = "AI_CHAT")
        {
            // Settings are patched before every question, so changes made to the same dictionary
            // between calls take effect on the next Ask.
            shell.Call<Dictionary<string, object>>("HandleAsync", Msg("PATCH_SETTINGS", "patch", patch));
            var chat = Msg(type, "messages", new object[] { new Dictionary<string, object> { { "role", "user" }, { "content", "What is 7 + 5?" } } });
            return shell.Call<Dictionary<string, object>>("HandleAsync", chat);
        }

        [Fact]
        public void ChatAndTheProviderTestAreAnsweredByTheProviderInTheSettings()
        {
            string baseUrl = StartProvider();
            using (Shell shell = new Shell())
            {
                var patch = new Dictionary<string, object> { { "provider", "openai" }, { "model", "m1" }, { "baseUrl", baseUrl }, { "apiKey", "sk-local" } };
                Dictionary<string, object> chat = Ask(shell, patch);
                Assert.Equal(true, chat["ok"]);
                // The chat text is the provider's reply as given, here the bare string 12 for 7 +
                // 5.
                Assert.Equal("12", chat["text"]);
                Assert.Equal("PONG", Ask(shell, patch, "AI_TEST")["text"]);
            }
        }

        [Fact]
        public void AMissingKeyABadAddressAndARefusedKeyGiveTheirErrors()
        {
            string baseUrl = StartProvider();
            using (Shell shell = new Shell())
            {
                var patch = new Dictionary<string, object> { { "provider", "openai" }, { "baseUrl", baseUrl }, { "apiKey", "" } };
                // The errors are checked in order: an empty key, then an unparseable base URL with
                // a valid key, then a key the provider rejects.
                Assert.Equal("Add an API key in Models first.", Ask(shell, patch)["error"]);
                patch["apiKey"] = "sk-local";
                patch["baseUrl"] = "not an address";
                Assert.Equal("That base URL is not a valid address.", Ask(shell, patch)["error"]);
                patch["baseUrl"] = baseUrl;
                patch["apiKey"] = "wrong-shape";
                // AI_TEST still reaches the provider with the wrong key, and the refusal comes
                // back as an error string starting with its HTTP status.
                Assert.StartsWith("HTTP 401: ", (string)Ask(shell, patch, "AI_TEST")["error"]);
            }
        }
    

        [Fact]
        public void WithoutAProviderChatIsAnsweredByTheChatSiteInTheOffscreenView()
        {
            using (Shell shell = new Shell())
            {
                shell.Form.Show();
                // The duckCore field is null until the shown form sets it, so chat is sent only
                // after it appears.
                Assert.True(shell.PumpUntil(() => shell.Field<object>("duckCore") != null));
                var chat = Msg("AI_CHAT", "messages", new object[] { new Dictionary<string, object> { { "role", "user" }, { "content", "What is 6 * 7?" } } });
                Dictionary<string, object> reply = shell.Call<Dictionary<string, object>>("HandleAsync", chat);
                Assert.Equal("42", reply["text"]);
                // AI_TEST carries an x key only because Msg always adds one key after the type.
                Assert.Equal("PONG", shell.Call<Dictionary<string, object>>("HandleAsync", Msg("AI_TEST", "x", 0))["text"]);
                shell.Form.Close();
            }
        }
    }
}
