/*
 * Checks start-up with default or given settings: the initial map and GPS state, Exit writing the
 * settings back to LiteTrack.cfg, and the guide panel.
 */
using System.IO;
using Xunit;

namespace LiteTrack.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTheDefaultMapWithTheGpsOff()
        {
            using (App app = new App())
            {
                Assert.Equal("GPS off", app.Status);
                Assert.True(app.Map.Visible);
                Assert.Equal("default", app.Map.GetMapName());
                Assert.Equal(640, app.Map.Height);
            }
        }

        [Fact]
        public void ExitSavesTheSettingsAndCloses()
        {
            using (App app = new App("default", "Rome", "12345", "0", "False", "False", "True"))
            {
                // The cfg is deleted after the program has read it, so any file found later can
                // only have been written by Exit.
                File.Delete(Path.Combine(App.Dir, "LiteTrack.cfg"));
                app.Menu(3, 3);
                // Exit may either dispose of the form or just hide it; both count as closed.
                Assert.True(app.Form.IsDisposed || !app.Form.Visible);
                Assert.Equal(new[] { "default", "Rome", "12345", "0", "False", "False", "True" },
                    File.ReadAllLines(Path.Combine(App.Dir, "LiteTrack.cfg")));
            }
        }

        [Fact]
        public void GuideShowsTheGuideResource()
        {
            using (App app = new App())
            {
                app.Menu(3, 2);
                Assert.True(app.Reader.Controls.Contains(app.Reader.ReadmePanel));
                // Child index 0 is the front of the z-order, so the guide panel is drawn over
                // everything else.
                Assert.Equal(0, app.Reader.Controls.GetChildIndex(app.Reader.ReadmePanel));
            }
        }
    }
}
