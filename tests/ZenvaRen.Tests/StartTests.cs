/*
 * The start against the stand-in game server: server choice with the real probe, the launcher
 * session, and the launcher context from splash to a signed-in game window under Xvfb.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenvaRen.Tests {
public class StartTests {
    [Fact]
    public async Task ServerChoiceProbesProductionAndLatches() {
        string flag = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "production-activated-v1");
        Assert.Same(ServerTarget.Production, await StartupServer.Select(flag, ServerTarget.Production.CheckProductionReady));
        Assert.True(File.Exists(flag));
    }

    [Fact]
    public async Task LauncherSessionIsOpened() {
        NativeEntry entry = await NativeEntry.OpenAsync(ServerTarget.Production.Origin, false);
        Assert.Matches(@"\A[A-Za-z0-9_-]{43}\z", entry.Token);
        Assert.Equal("__Host-PWLauncher", entry.CookieName);
    }

    /// <summary>
    /// Splash, server choice and a private-profile game window that signs in through the stand-in,
    /// then reloads the world page to see its files come from the resource cache.
    /// </summary>
    [Fact]
    public void GameWindowSignsInServesCachedFilesAndCountsChallenges() {
        string profile = Guid.NewGuid().ToString("N");
        string browserData = Path.Combine(Path.GetTempPath(), "ZenvaRen-Production-" + profile);
        string title = null, counts = null;
        int cached = 0;
        bool locked = false;
        Ui.Run(done => {
            LauncherContext context = new LauncherContext(profile);
            // The splash, shown as Application.Run shows the context's main form.
            context.MainForm.Show();
            bool reloading = false;
            System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 100 };
            poll.Tick += (_, __) => {
                Window window = context.MainForm as Window;
                CoreWebView2 core = window == null ? null : window.Controls.OfType<WebView2>().First().CoreWebView2;
                if (core == null || reloading || !core.DocumentTitle.Contains("launcher session")) return;
                reloading = true;
                poll.Dispose();
                locked = File.Exists(Path.Combine(browserData, "EBWebView", "lockfile"));
                core.WebResourceResponseReceived += (s, e) => { if (e.Response.Headers.Any(h => h.Key == "X-ZenvaRen-Resource-SHA256")) cached++; };
                core.NavigationCompleted += (s, e) => {
                    title = core.DocumentTitle;
                    counts = window.Controls.OfType<Label>().First(l => l.Text.StartsWith("Challenge counters")).Text;
                    window.Close();
                    done();
                };
                core.Navigate(ServerTarget.Production.World);
            };
            poll.Start();
        }, 90);
        Assert.True(locked);
        Assert.Contains("launcher session: yes", title);
        Assert.True(cached >= 1);
        Assert.DoesNotContain("FrameOtherBlocked: 0", counts);
        Assert.DoesNotContain("ApiBlocked: 0", counts);
        Assert.False(Directory.Exists(browserData));
        Assert.True(TempCleanup.IsLeakedName(Path.GetFileName(browserData)));
    }
}
}
