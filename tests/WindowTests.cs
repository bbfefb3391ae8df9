/*
 * Checks that the window bounds are saved to window.json when the form closes and are read back by
 * the next ShellForm. Every form here shares one state folder through the XDG_DATA_HOME value that
 * Shell set.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Galrivio.Tests
{
    public class WindowTests
    {
        [Fact]
        public void WindowBoundsAreSavedOnCloseAndRestoredOnTheNextStart()
        {
            using (Shell shell = new Shell())
            {
                shell.Form.Show();
                shell.Form.Bounds = new Rectangle(120, 90, 1200, 800);
                // The loop is pumped up to five seconds so the new bounds are applied before the
                // close saves them.
                shell.PumpUntil(() => shell.Form.Left == 120, 5);
                shell.Form.Close();
                // This form is built without a Shell, yet it reads the same folder, because the
                // environment variable is still set.
                using (ShellForm next = new ShellForm(null, null, null, false, false, null, false, false))
                {
                    Assert.Equal(new Rectangle(120, 90, 1200, 800), next.Bounds);
                    // The saved location still holds once the window is shown.
                    next.Show();
                    Application.DoEvents();
                    Assert.Equal(new Point(120, 90), next.Location);
                }
                // A size argument wins over the saved size, and a saved size below the minimum is raised.
                using (ShellForm sized = new ShellForm(null, null, "1300X900", false, false, null, false, false))
                    Assert.Equal(new Size(1300, 900), sized.Size);
                // The hand-written file holds a size below the minimum and the max flag set to
                // true.
                System.IO.File.WriteAllText(System.IO.Path.Combine(shell.StateDir, "window.json"), "{\"x\":10,\"y\":20,\"w\":900,\"h\":500,\"max\":true}");
                using (ShellForm small = new ShellForm(null, null, "800x600", false, false, null, false, false))
                {
                    // Both the 800x600 argument and the saved 900x500 are below the minimum, and
                    // the size comes out as 1080x700. The saved max flag still maximizes the
                    // window.
                    Assert.Equal(new Size(1080, 700), small.Size);
                    Assert.Equal(FormWindowState.Maximized, small.WindowState);
                }
            }
        }
    }
}
