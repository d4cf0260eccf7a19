/*
 * The rules behind reusing downloaded files: which requests and replies qualify, the headers on
 * both sides of the conditional fetch, its outcomes, and the memory and verified disk stores.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZenvaRen.Tests {
/// <summary>
/// Checks the conditional-fetch rules and stores with hand-made header lists and stored responses.
/// ConditionalRules decides which requests may be reused and which replies may be learned,
/// ConditionalProxy fetches through a Handler and reduces each reply to an outcome or a fallback
/// reason, and the memory and disk stores evict by size and recency. The store tests sleep between
/// calls so that recency times differ.
/// </summary>
public class ReuseTests {
    const string Origin = "https://game.example";
    /// <summary>
    /// A path under /assets/private/ matches both lists and is refused, so the deny list wins.
    /// </summary>
    static readonly List<PathRule> Allow = new List<PathRule> { PathRule.Create("/assets/*") }, Deny = new List<PathRule> { PathRule.Create("/assets/private/*") };

    /// <summary>
    /// Takes name-value pairs in order, so one name can repeat, as Cache-Control does below.
    /// </summary>
    static HeaderList Headers(params string[] pairs) {
        HeaderList list = new HeaderList();
        for (int i = 0; i < pairs.Length; i += 2) list.Add(pairs[i], pairs[i + 1]);
        return list;
    }

    static bool Eligible(string method, string url, HeaderList request = null) {
        string path;
        return ConditionalRules.Eligible(Origin, method, url, request, Allow, Deny, out path);
    }

    [Fact]
    public void EligibleRequestsAreSameOriginPlainGetsTheRulesAllow() {
        string path;
        Assert.True(ConditionalRules.Eligible(Origin, "GET", Origin + "/assets/a.js?v=1", Headers("Accept", "*/*"), Allow, Deny, out path));
        Assert.Equal("/assets/a.js", path);
        Assert.False(Eligible("POST", Origin + "/assets/a.js"));
        Assert.False(Eligible("GET", "https://other.example/assets/a.js"));
        // A request that is already conditional or carries Authorization is not reused.
        Assert.False(Eligible("GET", Origin + "/assets/a.js", Headers("If-None-Match", "\"x\"")));
        Assert.False(Eligible("GET", Origin + "/assets/a.js", Headers("Authorization", "Bearer x")));
        Assert.False(Eligible("GET", Origin + "/assets/private/a.js"));
        Assert.False(Eligible("GET", Origin + "/other/a.js"));
    }

    [Fact]
    public void RepliesAreLearnedByTheirCachingHeaders() {
        string sha = new string('b', 64), found;
        // 'verified' needs public, immutable and a strong ETag of the form sha256-<64 hex>, whose
        // hash is returned; directive case does not matter and Vary on Accept-Encoding is
        // tolerated.
        Assert.Equal("verified", ConditionalRules.LearnKind(200, Headers("Cache-Control", "Public", "Cache-Control", "max-age=60, Immutable", "ETag", "\"sha256-" + sha + "\"", "Vary", "Accept-Encoding"), out found));
        Assert.Equal(sha, found);
        // A private no-cache reply with a strong ETag can be revalidated; no-store, a weak ETag,
        // Vary on Cookie, Set-Cookie or a 206 rule it out, as does public without immutable.
        Assert.Equal("revalidate", ConditionalRules.LearnKind(200, Headers("Cache-Control", "private, no-cache", "ETag", "\"v1\""), out found));
        Assert.Null(ConditionalRules.LearnKind(200, Headers("Cache-Control", "public", "ETag", "\"v1\""), out found));
        Assert.Null(ConditionalRules.LearnKind(200, Headers("Cache-Control", "private, no-cache, no-store", "ETag", "\"v1\""), out found));
        Assert.Null(ConditionalRules.LearnKind(200, Headers("Cache-Control", "private, no-cache", "ETag", "W/\"v1\""), out found));
        Assert.Null(ConditionalRules.LearnKind(200, Headers("Cache-Control", "private, no-cache", "ETag", "\"v1\"", "Vary", "Cookie"), out found));
        Assert.Null(ConditionalRules.LearnKind(200, Headers("Cache-Control", "private, no-cache", "ETag", "\"v1\"", "Set-Cookie", "a=b"), out found));
        Assert.Null(ConditionalRules.LearnKind(206, Headers("Cache-Control", "private, no-cache", "ETag", "\"v1\""), out found));
    }

    [Fact]
    public void HeadersAreFilteredOnBothSides() {
        HeaderList upstream = ConditionalRules.UpstreamHeaders(Headers("Accept", "*/*", "Cookie", "a=b", "Host", "x", "If-None-Match", "\"old\"", "Sec-WebSocket-Key", "k"),
            new StoredResponse { ETag = "\"v1\"" });
        // Upstream keeps Accept, drops Cookie, Host and the WebSocket key, and swaps the browser's
        // If-None-Match for the stored ETag.
        Assert.Equal(new[] { "Accept: */*", "If-None-Match: \"v1\"" }, upstream.Select(h => h.Key + ": " + h.Value).ToArray());
        string served = ConditionalRules.ServeHeaders(Headers("Content-Type", "text/css", "Set-Cookie", "a=b", "Cache-Control", "max-age=1", "X-Bad", "a\r\nX-Injected: 1", ConditionalRules.MarkerHeader, "old"), 1234, "local");
        // Served headers keep Content-Type, take the given length, force no-store, drop
        // Set-Cookie, a value with a line break and any incoming marker, then add the marker with
        // the given value, each line ending in CRLF.
        Assert.Equal("Content-Type: text/css\r\nContent-Length: 1234\r\nCache-Control: no-store\r\n" + ConditionalRules.MarkerHeader + ": local\r\n", served);
    }

    [Fact]
    public async Task ConditionalFetchReducesRepliesToOutcomes() {
        HttpResponseMessage next = null;
        Handler handler = new Handler(r => next);
        ConditionalProxy proxy = new ConditionalProxy(handler);
        System.Func<HttpResponseMessage, Task<ProxyResult>> fetch = response => {
            next = response;
            // The arguments after the headers are the cookie string, the launcher token and a size
            // limit of 1000 bytes.
            return proxy.FetchAsync(Origin + "/assets/a.js", Headers("If-None-Match", "\"v1\""), "s=1", "token", 1000, CancellationToken.None);
        };
        ProxyResult ok = await fetch(Make.Response(HttpStatusCode.OK, Make.Gzip(Make.Utf8("body")), "text/plain", "gzip"));
        Assert.Equal("200", ok.Outcome);
        Assert.Equal(Make.Utf8("body"), ok.Body);
        // The cookie travels as a Cookie header and the token as X-ZenvaRen-Launcher.
        Assert.Equal("s=1", handler.Requests[0].Headers.GetValues("Cookie").Single());
        Assert.Equal("token", handler.Requests[0].Headers.GetValues("X-ZenvaRen-Launcher").Single());
        Assert.Equal("304", (await fetch(Make.Response(HttpStatusCode.NotModified))).Outcome);
        HttpResponseMessage cookie = Make.Response(HttpStatusCode.NotModified);
        cookie.Headers.TryAddWithoutValidation("Set-Cookie", "a=b");
        Assert.Equal("set-cookie", (await fetch(cookie)).Fallback);
        Assert.Equal("status-500", (await fetch(Make.Response(HttpStatusCode.InternalServerError))).Fallback);
        HttpResponseMessage truncated = Make.Response(HttpStatusCode.OK, Make.Utf8("short"));
        truncated.Content.Headers.ContentLength = 5000;
        // Content-Length claims 5000 bytes but only five arrive.
        Assert.Equal("truncated", (await fetch(truncated)).Fallback);
        // The compress encoding is not decoded, so the reply falls back.
        Assert.Equal("decode", (await fetch(Make.Response(HttpStatusCode.OK, Make.Utf8("body"), null, "compress"))).Fallback);
    }

    static StoredResponse Stored(string key, int size, byte fill = 1) {
        byte[] body = Enumerable.Repeat(fill, size).ToArray();
        return new StoredResponse { Key = key, Url = key, Body = body, Sha256 = ContentKeys.Sha256Hex(body) };
    }

    [Fact]
    public void MemoryStoreEvictsTheLeastRecentlyUsed() {
        MemoryContentStore store = new MemoryContentStore { MaxEntries = 2, MaxBytes = 10 };
        store.Offer(Stored("a", 1));
        Thread.Sleep(5);
        store.Offer(Stored("b", 1));
        Thread.Sleep(5);
        store.Find("a");
        // Finding a refreshed it, so b is the least recently used entry and goes when c arrives.
        store.Offer(Stored("c", 1));
        Assert.Null(store.Find("b"));
        Assert.NotNull(store.Find("a"));
        // d alone fills all ten bytes, so every other entry is evicted.
        store.Offer(Stored("d", 10));
        Assert.Equal(1, store.Count);
        Assert.Equal(10, store.Bytes);
    }

    [Fact]
    public void VerifiedStoreKeepsOnlyBodiesThatMatchTheirHash() {
        string dir = Make.Temp();
        VerifiedDiskStore store = new VerifiedDiskStore(Origin, dir) { MaxBytes = 100 };
        StoredResponse wrong = Stored("wrong", 10);
        wrong.Sha256 = new string('0', 64);
        store.Offer(wrong);
        Assert.Equal(0, store.Count);
        store.Offer(Stored("a", 10));
        // a and b have the same bytes and hash, so they share one object file.
        store.Offer(Stored("b", 10));
        string objects = Directory.GetDirectories(Path.Combine(dir, "VerifiedStore-v1")).Single() + "/objects";
        Assert.Single(Directory.GetFiles(objects));
        store.Offer(Stored("c", 60, 2));
        Thread.Sleep(5);
        store.Find("a");
        store.Find("b");
        Thread.Sleep(5);
        // With c and d at 60 bytes each the store would pass its 100-byte limit, so c, least
        // recently used once a and b were found, is evicted.
        store.Offer(Stored("d", 60, 3));
        Assert.Null(store.Find("c"));
        // A fresh instance reads the keys back from disk.
        Assert.Equal(new[] { "a", "b", "d" }, new VerifiedDiskStore(Origin, dir).Keys().OrderBy(k => k).ToArray());
        // Overwriting d's object with other bytes makes Find check the hash, return null and drop
        // d.
        File.WriteAllBytes(Path.Combine(objects, Stored("d", 60, 3).Sha256), new byte[60]);
        Assert.Null(store.Find("d"));
        Assert.Equal(2, store.Count);
        Assert.Equal(10, new VerifiedDiskStore(Origin, dir).Find("a").Body.Length);
    }
}
}
