/*
 * The self-update behind a signature from the test's own key: what Verify refuses, staging and
 * resuming, the swap at the next start, health checks, confirmation, rollback and recovery.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace ZenvaRen.Tests {
public class UpdaterTests {
    /// <summary>
    /// The fake server ignores the host and answers by path alone, so this origin only has to be a
    /// well-formed URL for StageAsync.
    /// </summary>
    const string Origin = "https://game.example";
    static readonly byte[] NewExe = Make.Utf8("new exe"), Loader = Make.Utf8("new loader");

    /// <summary>
    /// Produces the unsigned JSON body that Verify parses; callers sign it separately with
    /// Make.Sign, so one body can be checked with a signature, with none, or with no trusted key.
    /// </summary>
    static byte[] Descriptor(string version, params object[] files) {
        return Make.Utf8(new JavaScriptSerializer().Serialize(new { format = SelfUpdater.Format, version, files }));
    }

    static object Entry(string name, byte[] body, string path = null) {
        return new { name, path = path ?? "/updates/" + name, sha256 = ContentKeys.Sha256Hex(body), bytes = body.Length };
    }

    /// <summary>
    /// An install folder holding the old exe, a state folder, and a server offering 0.3.3.4: a new
    /// exe and an added loader.
    /// </summary>
    sealed class Install {
        /// <summary>
        /// Installed files live in App, while the updater's own records (state.json,
        /// swapped-files.txt, staged-descriptor.json) live in State.
        /// </summary>
        public readonly string App = Make.Temp(), State = Make.Temp();
        public readonly Handler Server;
        public string Exe { get { return Path.Combine(App, "ZenvaRen.exe"); } }
        public Install() {
            File.WriteAllText(Exe, "old exe");
            byte[] descriptor = Descriptor("0.3.3.4", Entry("ZenvaRen.exe", NewExe), Entry("WebView2Loader.dll", Loader));
            // Any path except the descriptor's gets a file body: an ".exe" suffix gets NewExe and
            // anything else gets Loader. Only the descriptor carries the signature header.
            // Server.Requests keeps every request for the resume test.
            Server = new Handler(r => {
                if (r.RequestUri.AbsolutePath != SelfUpdater.DescriptorPath) return Make.Response(HttpStatusCode.OK, r.RequestUri.AbsolutePath.EndsWith(".exe") ? NewExe : Loader);
                var response = Make.Response(HttpStatusCode.OK, descriptor, "application/json");
                response.Headers.TryAddWithoutValidation(TrustAnchors.SignatureHeader, Make.Sign(descriptor));
                return response;
            });
        }
        public SelfUpdater Updater(string version) { return new SelfUpdater(App, State, Make.Trusted, version); }
        public Task<bool> Stage() { return Updater("0.3.3.3").StageAsync(Origin, Server, "token", CancellationToken.None); }
        /// <summary>
        /// The predicate accepts only this install's exe path. In these tests true follows a swap,
        /// rollback or restore of files, and false follows a start that only counted an attempt.
        /// </summary>
        public bool Start(string version) { return Updater(version).OnStartup(exe => exe == Exe); }
    }

    /// <summary>
    /// A signed update is staged, swapped in at the next start, counted once by the new
    /// launcher and confirmed.
    /// </summary>
    [Fact]
    public async Task SignedUpdateIsStagedSwappedAndConfirmed() {
        Install install = new Install();
        Assert.True(await install.Stage());
        // Starting as the old version with an update staged swaps the files in. The old exe is
        // kept beside the new one as ".previous", and the loader, which did not exist before, is
        // added.
        Assert.True(install.Start("0.3.3.3"));
        Assert.Equal("new exe", File.ReadAllText(install.Exe));
        Assert.Equal("old exe", File.ReadAllText(install.Exe + ".previous"));
        Assert.Equal(Loader, File.ReadAllBytes(Path.Combine(install.App, "WebView2Loader.dll")));
        // The first start of the new version changes no files and records attempts = 1.
        Assert.False(install.Start("0.3.3.4"));
        Assert.Equal(1, install.Updater("0.3.3.4").ReadState().attempts);
        // Confirmation sets confirmed, clears pending and deletes the swap journal, so later
        // starts have nothing to roll back.
        install.Updater("0.3.3.4").ConfirmHealthy();
        UpdateState state = install.Updater("0.3.3.4").ReadState();
        Assert.Equal("0.3.3.4", state.confirmed);
        Assert.Null(state.pending);
        Assert.False(File.Exists(Path.Combine(install.State, "swapped-files.txt")));
    }

    [Fact]
    public void VerifyRefusesWhatTheDescriptorMayNotSay() {
        SelfUpdater updater = new SelfUpdater(Make.Temp(), Make.Temp(), Make.Trusted, "0.3.3.3");
        Func<byte[], UpdateDescriptor> verify = body => updater.Verify(body, Make.Sign(body));
        byte[] good = Descriptor("0.3.3.4", Entry("ZenvaRen.exe", NewExe));
        Assert.NotNull(verify(good));
        // Refused cases, in order: no signature, no trusted key, an unknown file name, names
        // differing only in case, a duplicate name, an upper-case hash, a path with "..", a config
        // file, and a version with a suffix.
        Assert.Null(updater.Verify(good, null));
        Assert.Null(new SelfUpdater(Make.Temp(), Make.Temp(), null, "0.3.3.3").Verify(good, Make.Sign(good)));
        Assert.Null(verify(Descriptor("0.3.3.4", Entry("ZenvaRen.exe", NewExe), Entry("evil.dll", Loader))));
        Assert.Null(verify(Descriptor("0.3.3.4", Entry("ZenvaRen.exe", NewExe), Entry("zenvaren.exe", NewExe))));
        Assert.Null(verify(Descriptor("0.3.3.4", Entry("ZenvaRen.exe", NewExe), Entry("ZenvaRen.exe", NewExe))));
        Assert.Null(verify(Descriptor("0.3.3.4", new { name = "ZenvaRen.exe", path = "/u/ZenvaRen.exe", sha256 = ContentKeys.Sha256Hex(NewExe).ToUpperInvariant(), bytes = NewExe.Length })));
        Assert.Null(verify(Descriptor("0.3.3.4", Entry("ZenvaRen.exe", NewExe, "/u/../ZenvaRen.exe"))));
        Assert.Null(verify(Descriptor("0.3.3.4", Entry("ZenvaRen.exe.config", NewExe))));
        Assert.Null(verify(Descriptor("0.3.3.4-beta", Entry("ZenvaRen.exe", NewExe))));
    }

    [Fact]
    public async Task StagingResumesWithoutFetchingStagedFilesAgain() {
        Install install = new Install();
        Assert.True(await install.Stage());
        // Deleting only the staged descriptor forces a second full staging pass. Only two file
        // requests in total (exe and loader once each) show that the files already staged were
        // reused.
        File.Delete(Path.Combine(install.State, "staged-descriptor.json"));
        Assert.True(await install.Stage());
        Assert.Equal(2, install.Server.Requests.Count(r => r.RequestUri.AbsolutePath.StartsWith("/updates/")));
        Assert.Equal("token", install.Server.Requests[0].Headers.GetValues("X-ZenvaRen-Launcher").Single());
    }

    [Fact]
    public async Task UnconfirmedStartsRollBackAndBlockTheVersion() {
        Install install = new Install();
        await install.Stage();
        install.Start("0.3.3.3");
        for (int attempt = 1; attempt <= SelfUpdater.MaxAttempts; attempt++) Assert.False(install.Start("0.3.3.4"));
        Assert.True(install.Start("0.3.3.4"));
        Assert.Equal("old exe", File.ReadAllText(install.Exe));
        // Rollback moves a file the update added aside as ".failed" rather than leaving it in
        // place.
        Assert.False(File.Exists(Path.Combine(install.App, "WebView2Loader.dll")));
        Assert.True(File.Exists(Path.Combine(install.App, "WebView2Loader.dll.failed")));
        Assert.Equal("0.3.3.4", install.Updater("0.3.3.3").ReadState().blocked);
        Assert.False(await install.Stage());
    }

    [Fact]
    public void CrashBetweenRenamesIsRestored() {
        Install install = new Install();
        File.WriteAllBytes(install.Exe, NewExe);
        File.WriteAllText(install.Exe + ".previous", "old exe");
        File.WriteAllText(Path.Combine(install.State, "swapped-files.txt"), "ZenvaRen.exe\t" + ContentKeys.Sha256Hex(NewExe) + "\n");
        File.WriteAllText(Path.Combine(install.State, "state.json"), "{\"pending\":\"0.3.3.4\"}");
        Assert.True(install.Start("0.3.3.3"));
        Assert.Equal("old exe", File.ReadAllText(install.Exe));
        UpdateState state = install.Updater("0.3.3.3").ReadState();
        Assert.Equal("0.3.3.4", state.blocked);
        Assert.Null(state.pending);
    }
}
}
