/*
 * Where the browser may go and what is counted: the sign-in and captcha policy, the server target's
 * address rules, the challenge counters, the server choice's settlements and the temp cleanup.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZenvaRen.Tests {
/// <summary>
/// Exercises the navigation and request policy, the production target's address tests, the
/// challenge counters, the startup server choice and the temp-profile sweep through their public
/// calls. The sign-in test carries one authorize query through Authorize, Login and Return, so the
/// state and client id that Authorize yields must come back unchanged in the later steps. The last
/// tests change real folders, and one of them sets a process-wide environment variable and waits on
/// a background sweep.
/// </summary>
public class PolicyTests {
    static readonly ServerTarget Target = ServerTarget.Production;
    /// <summary>
    /// State is 32 hex characters; Authorize hands both values back, and Login refuses any other
    /// state or client id.
    /// </summary>
    const string State = "0123456789abcdef0123456789abcdef", App = "104785398412907563";
    static readonly string Query = "client_id=" + App + "&redirect_uri=" + Uri.EscapeDataString(Target.Callback)
        + "&response_type=code&scope=identify&state=" + State + "&prompt=consent";

    [Fact]
    public void SignInStepsAreBoundToTheAuthorizeStep() {
        // Authorize returns the state and client id through out parameters; Login and Return
        // accept only addresses carrying those same values, which ties each later sign-in step to
        // the authorize step that began it.
        Policy policy = new Policy(Target);
        string state, app;
        Assert.True(policy.Authorize(Policy.Discord + "/oauth2/authorize?" + Query, out state, out app));
        Assert.Equal(State, state);
        Assert.Equal(App, app);
        Assert.False(policy.Authorize(Policy.Discord + "/oauth2/authorize?" + Query + "&extra=1", out state, out app));
        Assert.False(policy.Authorize(Policy.Discord + "/oauth2/authorize?" + Query.Replace("scope=identify", "scope=email"), out state, out app));
        Assert.False(policy.Authorize("https://discord.com:8443/oauth2/authorize?" + Query, out state, out app));
        // The login page carries the whole authorize address escaped inside redirect_to, and Login
        // compares the state and client id it finds there.
        string login = Policy.Discord + "/login?redirect_to=" + Uri.EscapeDataString("/oauth2/authorize?" + Query);
        Assert.True(policy.Login(login, State, App));
        Assert.False(policy.Login(login, State.Replace('0', '1'), App));
        Assert.False(policy.Login(login, State, "104785398412907564"));
        // A return carries either a code or an error together with the state; both forms pass, but
        // not both at once, and not with a missing or different state.
        Assert.True(policy.Return(Target.Callback + "?code=abc&state=" + State, State));
        Assert.True(policy.Return(Target.Callback + "?error=access_denied&state=" + State, State));
        Assert.False(policy.Return(Target.Callback + "?code=abc&state=" + State, null));
        Assert.False(policy.Return(Target.Callback + "?code=abc&state=other", State));
        Assert.False(policy.Return(Target.Callback + "?code=abc&error=x&state=" + State, State));
        Assert.False(policy.Return(ServerTarget.Preview.Callback + "?code=abc&state=" + State, State));
    }

    [Fact]
    public void CaptchaMediaAndDiscordResources() {
        // The frame has a path segment between v1 and static; the same address with the shorter
        // segment abc is refused, so the check covers that segment and not only the host.
        string frame = "https://newassets.hcaptcha.com/captcha/v1/abcdef123/static/hcaptcha.html";
        Assert.True(Policy.CaptchaFrame(frame + "#frame=checkbox"));
        Assert.False(Policy.CaptchaFrame("https://newassets.hcaptcha.com/captcha/v1/abc/static/hcaptcha.html"));
        // The fourth argument is the requesting origin and the fifth a page address; with no
        // origin the script is allowed for a Discord login page, while a foreign origin is
        // refused.
        Assert.True(Policy.CaptchaResource("GET", frame, "Document", null, null));
        Assert.True(Policy.CaptchaResource("GET", "https://js.hcaptcha.com/1/api.js", "Script", null, "https://discord.com/login?x=1"));
        Assert.False(Policy.CaptchaResource("GET", "https://js.hcaptcha.com/1/api.js", "Script", "https://evil.example", null));
        Assert.True(Policy.CaptchaResource("GET", "https://newassets.hcaptcha.com/c/abcd1234/hsw.js", "Script", "https://newassets.hcaptcha.com", null));
        Assert.False(Policy.CaptchaResource("GET", "https://newassets.hcaptcha.com/c/abcd1234/hsw.js", "Script", Policy.Discord, null));
        // checksiteconfig may be read with GET from Discord, but a POST to it is allowed only from
        // the captcha frame's origin and page.
        Assert.True(Policy.CaptchaResource("GET", "https://api.hcaptcha.com/checksiteconfig?v=1", "Fetch", Policy.Discord, null));
        Assert.False(Policy.CaptchaResource("POST", "https://api.hcaptcha.com/checksiteconfig?v=1", "Fetch", Policy.Discord, null));
        Assert.True(Policy.CaptchaResource("POST", "https://api.hcaptcha.com/checksiteconfig?v=1", "Fetch", "https://newassets.hcaptcha.com/", frame));
        Assert.False(Policy.CaptchaResource("GET", "https://api.hcaptcha.com/1/api.js", "Script", Policy.Discord, null));
        Assert.True(Policy.MediaFrame("https://w.soundcloud.com/player/?url=x"));
        Assert.False(Policy.MediaFrame("https://soundcloud.com/player/"));
        // On discord.com any GET passes and POST goes only to the api path; the CDN is open only
        // under /assets/.
        Assert.True(Policy.Resource("GET", "https://discord.com/anything"));
        Assert.True(Policy.Resource("POST", "https://discord.com/api/v9/auth"));
        Assert.False(Policy.Resource("POST", "https://discord.com/login"));
        Assert.True(Policy.Resource("GET", "https://cdn.discordapp.com/assets/x.png"));
        Assert.False(Policy.Resource("GET", "https://cdn.discordapp.com/other/x.png"));
    }

    [Fact]
    public void ServerTargetAddresses() {
        Assert.True(Target.SameOrigin("https://game.example/x"));
        Assert.False(Target.SameOrigin("http://game.example/x"));
        Assert.False(Target.SameOrigin("https://game.example:8443/x"));
        Assert.False(Target.SameOrigin("https://user@game.example/x"));
        Assert.False(Target.SameOrigin("https://preview.example/x"));
        // IsGameDocument takes the /world/ page itself, with or without a query, while the
        // reloadable test also takes deeper paths under /world/, but not an escaped space or a
        // path outside it.
        Assert.True(Target.IsGameDocument("https://game.example/world/?a=1"));
        Assert.False(Target.IsGameDocument("https://game.example/world/x"));
        Assert.True(Target.IsReloadableGameDocument("https://game.example/world/x"));
        Assert.False(Target.IsReloadableGameDocument("https://game.example/world/a%20b"));
        Assert.False(Target.IsReloadableGameDocument("https://game.example/other"));
        Assert.True(Target.IsLegacyLogin(Target.Start));
        Assert.True(Target.IsLegacyLogin("https://game.example/api/account/discord/login?from=/world"));
        Assert.False(Target.IsLegacyLogin(Target.Start + "&x=1"));
    }

    /// <summary>
    /// Summary gives one 'Name: count' line per bucket; Single throws if the named bucket is
    /// missing or appears twice.
    /// </summary>
    static string Bucket(ChallengeCounters counters, string name) {
        return counters.Summary().Split(new[] { Environment.NewLine }, StringSplitOptions.None).Single(l => l.StartsWith(name + ":"));
    }

    [Fact]
    public void ChallengeCountersFillTheirBuckets() {
        ChallengeCounters counters = new ChallengeCounters();
        // Each call below must land in a bucket of its own: frames by host, requests by subdomain
        // and by the plain http address, responses by status and by host.
        counters.FrameBlocked("https://newassets.hcaptcha.com/x");
        counters.FrameBlocked("https://ads.invalid/");
        foreach (string url in new[] { "https://js.hcaptcha.com/1/api.js", "https://assets.hcaptcha.com/x", "https://api2.hcaptcha.com/x",
            "https://imgs.hcaptcha.com/x", "https://ads.invalid/", "http://js.hcaptcha.com/" }) counters.RequestBlocked(url);
        foreach (int status in new[] { 403, 404, 200, 503, 301 }) counters.Response("https://api.hcaptcha.com/x", status);
        counters.Response("https://ads.invalid/", 200);
        Assert.True(counters.Summary().Split(new[] { Environment.NewLine }, StringSplitOptions.None).All(l => l.EndsWith(": 1")));
        // FrameOtherBlocked already holds 1; 10001 more calls would make 10002, but the count
        // stops at 10000.
        for (int i = 0; i < 10001; i++) counters.FrameBlocked("https://ads.invalid/");
        Assert.Equal("FrameOtherBlocked: 10000", Bucket(counters, "FrameOtherBlocked"));
        counters.Reset();
        Assert.Equal("FrameOtherBlocked: 0", Bucket(counters, "FrameOtherBlocked"));
    }

    [Fact]
    public async Task ServerChoiceSettlements() {
        string dir = Make.Temp(), flag = Path.Combine(dir, "sub", "flag"), raced = Path.Combine(dir, "raced");
        Assert.Same(ServerTarget.Preview, await StartupServer.Select(flag, () => Task.FromResult(false)));
        Assert.False(File.Exists(flag));
        // A ready probe latches: StartTests takes that path with the real probe.
        Directory.CreateDirectory(Path.GetDirectoryName(flag));
        // With the flag present Select returns Production without calling the probe; a probe that
        // throws proves it is never run.
        File.WriteAllText(flag, "");
        Assert.Same(ServerTarget.Production, await StartupServer.Select(flag, () => { throw new InvalidOperationException("probed"); }));
        // The probe itself writes the flag and answers false, yet the choice is Production, so the
        // flag is looked at again after the probe.
        Assert.Same(ServerTarget.Production, await StartupServer.Select(raced, () => { File.WriteAllText(raced, ""); return Task.FromResult(false); }));
        // A probe that never completes still yields Preview, so Select stops waiting instead of
        // hanging.
        Assert.Same(ServerTarget.Preview, await StartupServer.Select(Path.Combine(dir, "slow"), () => new TaskCompletionSource<bool>().Task));
    }

    static string Leaked(string root, string name, double hours) {
        string dir = Path.Combine(root, name);
        Directory.CreateDirectory(dir);
        Directory.SetLastWriteTimeUtc(dir, DateTime.UtcNow.AddHours(-hours));
        return dir;
    }

    /// <summary>
    /// A leaked private profile in TEMP is swept in the background, unless PW_LAUNCHER_KEEP_TEMP is 1.
    /// </summary>
    [Fact]
    public void LeakedProfilesAreSweptUnlessKept() {
        string leaked = Leaked(Path.GetTempPath(), "ZenvaRen-Preview-" + Guid.NewGuid().ToString("N"), 2);
        // The variable is cleared right after the call, so the test holds only if the keep setting
        // is read when the sweep is started, before its background work runs.
        Environment.SetEnvironmentVariable("PW_LAUNCHER_KEEP_TEMP", "1");
        TempCleanup.SweepInBackground();
        Environment.SetEnvironmentVariable("PW_LAUNCHER_KEEP_TEMP", null);
        Assert.True(Directory.Exists(leaked));
        TempCleanup.SweepInBackground();
        // Polls up to 50 times at 100 ms, about five seconds, for the background sweep to remove
        // the folder.
        for (int i = 0; i < 50 && Directory.Exists(leaked); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(leaked));
    }

    [Fact]
    public void SweepTakesOnlyOldUnlockedFoldersOfTheExactShape() {
        string root = Make.Temp(), hex = Guid.NewGuid().ToString("N");
        string old = Leaked(root, "ZenvaRen-Production-" + hex, 2);
        // Each kept folder breaks one rule: half an hour old, uppercase hex, an unknown middle
        // word, or 31 hex characters.
        string[] kept = { Leaked(root, "ZenvaRen-Preview-" + hex, 0.5), Leaked(root, "ZenvaRen-Preview-" + hex.ToUpperInvariant(), 2),
            Leaked(root, "ZenvaRen-Other-" + hex, 2), Leaked(root, "ZenvaRen-Preview-" + hex.Substring(1), 2) };
        string locked = Leaked(root, "ZenvaRen-Preview-" + new string('a', 32), 2);
        Directory.CreateDirectory(Path.Combine(locked, "EBWebView"));
        using (new FileStream(Path.Combine(locked, "EBWebView", "lockfile"), FileMode.Create, FileAccess.ReadWrite, FileShare.None)) {
            // Creating EBWebView updated the folder's write time, so it is set back again before
            // the sweep runs.
            Directory.SetLastWriteTimeUtc(locked, DateTime.UtcNow.AddHours(-2));
            Assert.Equal(1, TempCleanup.Sweep(root, DateTime.UtcNow, TimeSpan.FromHours(1)));
        }
        Assert.False(Directory.Exists(old));
        Assert.True(kept.Concat(new[] { locked }).All(Directory.Exists));
    }
}
}
