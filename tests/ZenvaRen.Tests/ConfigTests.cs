/*
 * The launcher config: parsing and its fallbacks, the local policy, the client's fetch and refresh
 * rules behind a signature from the test's own key, the trust anchors' verification and the wire
 * decoding the client relies on.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace ZenvaRen.Tests {
public class ConfigTests {
    const string Origin = "https://game.example";
    /// <summary>
    /// The smallest valid config with only the meter on, used as the good body in the client tests.
    /// </summary>
    static readonly byte[] MeterOn = Make.Utf8("{\"schema\":1,\"revision\":\"r1\",\"features\":{\"meter\":{\"enabled\":true}}}");

    static LauncherConfig Parse(string json, LocalPolicy local = null) { return LauncherConfig.Parse(Make.Utf8(json), local); }

    /// <summary>
    /// A null signature or ETag leaves that header off, which is how the tests build unsigned
    /// responses and ones without a tag.
    /// </summary>
    static HttpResponseMessage Signed(byte[] body, string signature, string etag = null) {
        HttpResponseMessage response = Make.Response(HttpStatusCode.OK, body, "application/json");
        if (signature != null) response.Headers.TryAddWithoutValidation(TrustAnchors.SignatureHeader, signature);
        if (etag != null) response.Headers.TryAddWithoutValidation("ETag", etag);
        return response;
    }

    /// <summary>
    /// Each row breaks one rule and expects that rule's reason: an empty body, a JSON array, schema
    /// 2, a revision with a space, killAll, and an allow pattern without a leading slash.
    /// </summary>
    [Theory]
    [InlineData("", "size")]
    [InlineData("[1]", "json")]
    [InlineData("{\"schema\":2}", "schema")]
    [InlineData("{\"schema\":1,\"revision\":\"bad revision\"}", "revision")]
    [InlineData("{\"schema\":1,\"killAll\":true,\"features\":{\"meter\":{\"enabled\":true}}}", "kill-all")]
    [InlineData("{\"schema\":1,\"features\":{\"meter\":{\"enabled\":true},\"revalidate\":{\"enabled\":true,\"allow\":[\"no-slash\"]}}}", "revalidate.allow")]
    public void BadConfigFallsBackWithItsReason(string json, string reason) {
        // Every fallback has nothing enabled, whatever the body asked for.
        LauncherConfig config = Parse(json);
        Assert.True(config.IsFallback);
        Assert.Equal(reason, config.Reason);
        Assert.False(config.AnyEnabled);
    }

    [Fact]
    public void FeaturesNeedTheirConditions() {
        // Revalidate with only a deny list, the verified store with no allow list, prefetch with
        // maxBytes 0 and the meter carrying v 2 all stay off, while delta needs nothing beyond
        // enabled.
        LauncherConfig off = Parse("{\"schema\":1,\"features\":{\"revalidate\":{\"enabled\":true,\"deny\":[\"/x\"]},"
            + "\"verifiedStore\":{\"enabled\":true},\"prefetch\":{\"enabled\":true,\"paths\":[\"/assets/a.js\"],\"maxBytes\":0},"
            + "\"meter\":{\"enabled\":true,\"v\":2},\"delta\":{\"enabled\":true}}}");
        Assert.False(off.Revalidate);
        Assert.False(off.VerifiedStore);
        Assert.False(off.Prefetch);
        Assert.False(off.Meter);
        Assert.True(off.Delta);
        // Allow lists and a positive maxBytes turn the same features on.
        LauncherConfig on = Parse("{\"schema\":1,\"features\":{\"revalidate\":{\"enabled\":true,\"allow\":[\"/*.js\"]},"
            + "\"verifiedStore\":{\"enabled\":true,\"allow\":[\"/*.png\"]},\"prefetch\":{\"enabled\":true,\"paths\":[\"/assets/a.js\"],\"maxBytes\":10}}}");
        Assert.True(on.Revalidate);
        Assert.True(on.VerifiedStore);
        Assert.True(on.Prefetch);
    }

    [Fact]
    public void NumbersAreClamped() {
        // Traced: refreshSeconds 60 rises to 300, maxEntries 10000 drops to 4096, and the
        // fractional maxBodyBytes 2.5 comes back as 1048576, while refreshSeconds 90000 below
        // falls to 86400.
        LauncherConfig config = Parse("{\"schema\":1,\"refreshSeconds\":60,\"features\":{\"revalidate\":{\"enabled\":true,\"allow\":[\"/*\"],\"maxEntries\":10000,\"maxBodyBytes\":2.5}}}");
        Assert.Equal(300, config.RefreshSeconds);
        Assert.Equal(4096, config.RevalidateMaxEntries);
        Assert.Equal(1048576, config.RevalidateMaxBody);
        Assert.Equal(86400, Parse("{\"schema\":1,\"refreshSeconds\":90000}").RefreshSeconds);
    }

    [Fact]
    public void LocalPolicyOnlySwitchesOff() {
        const string both = "{\"schema\":1,\"features\":{\"meter\":{\"enabled\":true},\"delta\":{\"enabled\":true}}}";
        // The disable list "Meter; other" turns off the meter despite its case and ignores the
        // unknown name, and delta stays on.
        LauncherConfig config = Parse(both, new LocalPolicy(false, "Meter; other"));
        Assert.False(config.Meter);
        Assert.True(config.Delta);
        // The word "all" disables every feature, and safe mode turns the result into a fallback
        // with its own reason.
        Assert.False(Parse(both, new LocalPolicy(false, "all")).AnyEnabled);
        Assert.Equal("local-safe-mode", Parse(both, new LocalPolicy(true, null)).Reason);
        // The environment's settings are read; the test host's appSettings add nothing.
        Environment.SetEnvironmentVariable("ZENVAREN_LAUNCHER_DISABLE", "delta");
        Environment.SetEnvironmentVariable("ZENVAREN_LAUNCHER_SAFE_MODE", "yes");
        try {
            // A value of "yes" is read as safe mode, and once it is cleared the disable list still
            // applies.
            Assert.True(LocalPolicy.Load().SafeMode);
            Environment.SetEnvironmentVariable("ZENVAREN_LAUNCHER_SAFE_MODE", null);
            LocalPolicy loaded = LocalPolicy.Load();
            Assert.False(loaded.SafeMode);
            Assert.True(loaded.Disabled("delta"));
            Assert.False(loaded.Disabled("meter"));
        } finally {
            // Both variables are cleared even when an assert fails, so later tests in the process
            // read no local policy.
            Environment.SetEnvironmentVariable("ZENVAREN_LAUNCHER_DISABLE", null);
            Environment.SetEnvironmentVariable("ZENVAREN_LAUNCHER_SAFE_MODE", null);
        }
    }

    [Fact]
    public void ExtraHeadersKeepTheFirstRuleAndExistingNames() {
        LauncherConfig config = Parse("{\"schema\":1,\"revision\":\"r1\",\"features\":{\"headers\":{\"enabled\":true,\"rules\":["
            + "{\"match\":\"/assets/*\",\"set\":{\"X-A\":\"1\",\"X-B\":\"first\"}},{\"match\":\"/assets/*.js\",\"set\":{\"X-B\":\"second\",\"X-C\":\"3\"}}]}}}");
        // Traced for /assets/a.js, which both rules match: X-A is skipped because x-a already
        // exists in another case, X-B keeps "first" from the earlier rule, X-C comes from the
        // second, and each line ends in CRLF.
        Assert.Equal("X-B: first\r\nX-C: 3\r\n", config.ExtraHeaders("/assets/a.js", "x-a: 0\r\n"));
        Assert.Equal("", config.ExtraHeaders("/other.js", ""));
        // The summary names the revision and the enabled features, and a fallback names its reason
        // instead.
        Assert.Equal("revision r1: headers", config.Summary());
        Assert.Equal("fallback (schema)", Parse("{}").Summary());
    }

    /// <summary>
    /// A signed config is fetched with the launcher token, then kept on a 304 and on passing
    /// failures, but not on invalid data.
    /// </summary>
    [Fact]
    public async Task ConfigIsFetchedSignedAndKeptAcrossRefreshes() {
        // The handler calls answer on each request, so reassigning it below changes what the next
        // refresh receives.
        Func<HttpRequestMessage, HttpResponseMessage> answer = r => Signed(MeterOn, Make.Sign(MeterOn), "\"t1\"");
        Handler handler = new Handler(r => answer(r));
        ConfigClient client = new ConfigClient(Origin, handler, Make.Trusted);
        string token = new string('a', 43);
        client.SetLauncherToken(token);
        Assert.True((await client.RefreshAsync(true, null)).Meter);
        // Requests holds every request the handler saw, in order, so index 0 is the first fetch.
        Assert.Equal(token, string.Join(",", handler.Requests[0].Headers.GetValues("X-ZenvaRen-Launcher")));

        answer = r => Make.Response(HttpStatusCode.NotModified);
        // The stored tag is sent back as If-None-Match, and the 304 keeps the signed config.
        Assert.True((await client.RefreshAsync(false, null)).Meter);
        Assert.Equal("304", client.LastOutcome);
        Assert.Equal("\"t1\"", string.Join(",", handler.Requests[1].Headers.GetValues("If-None-Match")));

        foreach (HttpStatusCode status in new[] { HttpStatusCode.ServiceUnavailable, HttpStatusCode.Unauthorized }) {
            // A 503 and a 401 both leave the current config in place.
            answer = r => Make.Response(status);
            Assert.True((await client.RefreshAsync(false, null)).Meter);
        }
        answer = r => { throw new HttpRequestException("down"); };
        // A thrown HttpRequestException also keeps the config and is reported as transient-error.
        Assert.True((await client.RefreshAsync(false, null)).Meter);
        Assert.Equal("transient-error", client.LastOutcome);

        byte[] broken = Make.Utf8("[1]");
        // A correctly signed body that is not a JSON object replaces the config with the fallback.
        answer = r => Signed(broken, Make.Sign(broken));
        Assert.True((await client.RefreshAsync(false, null)).IsFallback);
        Assert.Equal("invalid-json", client.LastOutcome);
    }

    [Fact]
    public async Task SignatureIsRequiredAndSafeModeDropsTheTag() {
        Func<HttpRequestMessage, HttpResponseMessage> answer = r => Signed(MeterOn, null);
        Handler handler = new Handler(r => answer(r));
        ConfigClient client = new ConfigClient(Origin, handler, Make.Trusted);
        // A response with no signature header is refused and reported as signature.
        Assert.True((await client.RefreshAsync(true, null)).IsFallback);
        Assert.Equal("signature", client.LastOutcome);
        // A valid signature over other bytes is refused too.
        answer = r => Signed(MeterOn, Make.Sign(Make.Utf8("other bytes")));
        Assert.True((await client.RefreshAsync(true, null)).IsFallback);
        answer = r => Signed(MeterOn, Make.Sign(MeterOn), "\"t1\"");
        Assert.True((await client.RefreshAsync(true, null)).Meter);
        Assert.True((await client.RefreshAsync(false, new LocalPolicy(true, null))).IsFallback);
        // Four refreshes made only three requests, so the safe-mode refresh returned the fallback
        // without fetching.
        Assert.Equal(3, handler.Requests.Count);
        await client.RefreshAsync(false, null);
        // The next fetch sends no If-None-Match, so the safe-mode refresh dropped the stored tag.
        Assert.False(handler.Requests[3].Headers.Contains("If-None-Match"));
    }

    [Fact]
    public void TrustAnchorsAcceptOnlyTheRightPublicKey() {
        byte[] data = Make.Utf8("signed bytes");
        byte[] signature = Convert.FromBase64String(Make.Sign(data));
        Assert.True(TrustAnchors.Verify(data, signature, Make.Trusted));
        Assert.False(TrustAnchors.Verify(Make.Utf8("signed bytez"), signature, Make.Trusted));
        // Key XML that carries the private parameters is refused, even for the key that signed.
        Assert.False(TrustAnchors.Verify(data, signature, new[] { Make.Key.ToXmlString(true) }));
        // The built-in anchors do not contain the test key.
        Assert.False(TrustAnchors.Verify(data, signature, TrustAnchors.Keys));
        using (RSACryptoServiceProvider small = new RSACryptoServiceProvider(2048))
            Assert.False(TrustAnchors.Verify(data, Convert.FromBase64String(Make.Sign(data, small)), new[] { small.ToXmlString(false) }));
    }

    /// <summary>
    /// Bodies reach the parser decoded; an unknown coding, bad data or a body past the cap give the
    /// fallback.
    /// </summary>
    [Fact]
    public async Task WireDecodingThroughTheConfigClient() {
        Func<byte[], string, Task<ConfigClient>> fetch = async (body, coding) => {
            // Null anchors let an unsigned body through, as the gzip case shows, so these rows
            // test decoding alone.
            ConfigClient client = new ConfigClient(Origin, new Handler(r => Make.Response(HttpStatusCode.OK, body, "application/json", coding)), null);
            await client.RefreshAsync(true, null);
            return client;
        };
        ConfigClient gzip = await fetch(Make.Gzip(MeterOn), "gzip");
        Assert.True(gzip.Current.Meter);
        // WireBytes counts the bytes as received, before decompression.
        Assert.Equal(Make.Gzip(MeterOn).Length, gzip.WireBytes);
        Assert.True((await fetch(Make.Brotli(MeterOn), "br")).Current.Meter);
        // An unsupported coding, a gzip label on plain bytes and a 65537-byte body each end in
        // error.
        Assert.Equal("error", (await fetch(MeterOn, "deflate")).LastOutcome);
        Assert.Equal("error", (await fetch(MeterOn, "gzip")).LastOutcome);
        Assert.Equal("error", (await fetch(new byte[65537], null)).LastOutcome);
    }
}
}
