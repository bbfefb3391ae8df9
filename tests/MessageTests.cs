/*
 * Sends dashboard messages through Shell.Send, which calls ShellForm's private HandleAsync and
 * blocks on its task without showing the window. The tests check the replies and the state file in
 * the Shell's fresh folder.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Galrivio.Tests
{
    public class MessageTests
    {
        /// <summary>
        /// The returned message holds only its type key.
        /// </summary>
        private static Dictionary<string, object> Msg(string type) { return new Dictionary<string, object> { { "type", type } }; }

        [Fact]
        public void StateSetByTheDashboardIsStoredAndReadBack()
        {
            using (Shell shell = new Shell())
            {
                Assert.Equal(true, shell.Send(Msg("PING"))["ok"]);
                // A new Shell starts with an empty state folder, so GET_STATE has nothing to
                // return before a SET_STATE.
                Assert.Equal("no state yet", shell.Send(Msg("GET_STATE"))["error"]);
                Dictionary<string, object> set = Msg("SET_STATE");
                set["state"] = new Dictionary<string, object> { { "version", 2 }, { "queue", new object[0] } };
                Assert.Equal(true, shell.Send(set)["ok"]);
                Assert.True(File.Exists(Path.Combine(shell.StateDir, "state.json")));
                Dictionary<string, object> state = (Dictionary<string, object>)shell.Send(Msg("GET_STATE"))["state"];
                // The version must come back as an int, since a boxed long or double would not
                // equal 2.
                Assert.Equal(2, state["version"]);
            }
        }

        [Fact]
        public void MessagesWithoutAKnownTypeAreRefused()
        {
            using (Shell shell = new Shell())
            {
                Assert.Equal("empty message", shell.Send(new Dictionary<string, object>())["error"]);
                Assert.Equal("unknown message NOPE", shell.Send(Msg("NOPE"))["error"]);
                // A SET_STATE without a state key is refused rather than stored.
                Assert.Equal("bad state", shell.Send(Msg("SET_STATE"))["error"]);
            }
        }
    }
}
