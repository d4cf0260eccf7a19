/*
 * The resource cache and its delta patches: manifest checks and matching, verified downloads,
 * delta-v1 manifests and files with their fallback, and the path rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace ZenvaRen.Tests {
/// <summary>
/// Builds delta-v1 patches byte by byte and serves manifests and files from a Handler, then checks
/// DeltaPatch and ResourceCache against them. Patch writes the header from the two byte arrays and
/// appends whatever ops it is given, so tests can also craft patches whose header or ops do not
/// fit. Every cache gets its own temp folder, and each handler picks its answer by path and request
/// headers, so its request list shows how often the cache went to the network.
/// </summary>
public class ResourceTests {
    const string Origin = "https://game.example";
    /// <summary>
    /// Both start with the 13 bytes "var world = '", the part OldToNew copies; Old is 18 bytes
    /// long.
    /// </summary>
    static readonly byte[] Old = Make.Utf8("var world = 'old';"), New = Make.Utf8("var world = 'new', more = 1;");

    static byte[] U64(long value) { return BitConverter.GetBytes(value); }

    /// <summary>
    /// Seven bits per byte, low bits first, with the high bit set on every byte but the last; 300
    /// gives 44|128 = 172, then 2.
    /// </summary>
    static byte[] Varint(long value) {
        List<byte> bytes = new List<byte>();
        do { byte b = (byte)(value & 127); value >>= 7; bytes.Add(value != 0 ? (byte)(b | 128) : b); } while (value != 0);
        return bytes.ToArray();
    }

    /// <summary>
    /// Op codes as the tests write them: 1 copies a range of the source given as offset and length,
    /// 2 inserts the bytes that follow their length, and End is the single 0 that closes the ops.
    /// </summary>
    static byte[] Copy(long offset, long length) { return new byte[] { 1 }.Concat(Varint(offset)).Concat(Varint(length)).ToArray(); }
    static byte[] Insert(byte[] data) { return new byte[] { 2 }.Concat(Varint(data.Length)).Concat(data).ToArray(); }
    static readonly byte[] End = { 0 };

    static byte[] Hex(string hex) { return Enumerable.Range(0, 32).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray(); }

    /// <summary>
    /// A delta-v1 patch: the 88-byte header, then the ops as given.
    /// </summary>
    static byte[] Patch(byte[] from, byte[] to, params byte[][] ops) {
        // "PWD1" (4) plus both lengths as 8-byte integers (16), both SHA-256 hashes (64) and four
        // zero bytes makes the 88.
        return Make.Utf8("PWD1").Concat(U64(from.Length)).Concat(U64(to.Length)).Concat(Hex(ContentKeys.Sha256Hex(from)))
            .Concat(Hex(ContentKeys.Sha256Hex(to))).Concat(new byte[4]).Concat(ops.SelectMany(o => o)).ToArray();
    }

    /// <summary>
    /// Old into New: a copy of "var world = '", an insert of the rest.
    /// </summary>
    static byte[] OldToNew(params byte[][] tail) {
        // With no tail End closes the ops; a given tail replaces End, which lets tests end the
        // patch wrongly.
        return Patch(Old, New, new[] { Copy(0, 13), Insert(New.Skip(13).ToArray()) }.Concat(tail.Length == 0 ? new[] { End } : tail).ToArray());
    }

    static object Entry(string path, byte[] body, string[] queries = null, string version = null) {
        return new { path, sha256 = ContentKeys.Sha256Hex(body), bytes = body.Length, contentType = "application/javascript", version, queries };
    }

    static byte[] Manifest(params object[] resources) {
        return Make.Utf8(new JavaScriptSerializer().Serialize(new { schema = 1, revision = new string('a', 64), resources }));
    }

    static string Header(HttpRequestMessage request, string name) {
        IEnumerable<string> values;
        return request.Headers.TryGetValues(name, out values) ? values.First() : null;
    }

    [Fact]
    public void DeltaPatchRebuildsTheResultInMemoryAndInAFile() {
        // The third argument is a size limit, 1 << 20 = 1,048,576 bytes, and the fourth the
        // expected SHA-256 of the result.
        Assert.Equal(New, DeltaPatch.ApplyBytes(Old, OldToNew(), 1 << 20, ContentKeys.Sha256Hex(New)));
        string dir = Make.Temp(), from = Path.Combine(dir, "from"), to = Path.Combine(dir, "to");
        File.WriteAllBytes(from, Old);
        DeltaPatch.ApplyFile(from, ContentKeys.Sha256Hex(Old), OldToNew(), to, New.Length, ContentKeys.Sha256Hex(New));
        Assert.Equal(New, File.ReadAllBytes(to));
    }

    [Fact]
    public void DeltaPatchRefusesWhatDoesNotFit() {
        // New as source matches neither the length nor the hash in the header; a null expected
        // hash leaves only the header's own checks.
        Assert.Throws<InvalidDataException>(() => DeltaPatch.ApplyBytes(New, OldToNew(), 1 << 20, null));
        Assert.Throws<InvalidDataException>(() => DeltaPatch.ApplyBytes(Old, OldToNew(), 1 << 20, new string('0', 64)));
        // The header promises a zero-filled result of New's length, but the ops build New, so the
        // result hash fails.
        Assert.Throws<InvalidDataException>(() => DeltaPatch.ApplyBytes(Old, Patch(Old, new byte[New.Length], Copy(0, 13), Insert(New.Skip(13).ToArray()), End), 1 << 20, null));
        // Copying 20 bytes from offset 10 needs 30 bytes, past the end of the 18-byte Old.
        Assert.Throws<InvalidDataException>(() => DeltaPatch.ApplyBytes(Old, Patch(Old, New, Copy(10, 20)), 1 << 20, null));
        // An empty tail leaves no End op, and a byte after End is refused too.
        Assert.Throws<InvalidDataException>(() => DeltaPatch.ApplyBytes(Old, OldToNew(new byte[0]), 1 << 20, null));
        Assert.Throws<InvalidDataException>(() => DeltaPatch.ApplyBytes(Old, OldToNew(End, new byte[] { 7 }), 1 << 20, null));
    }

    /// <summary>
    /// The manifest is checked, page addresses are matched to its entries and each file is
    /// downloaded once and verified.
    /// </summary>
    [Fact]
    public async Task CacheMatchesManifestEntriesAndDownloadsEachFileOnce() {
        // a.js lists two accepted queries, none and orig=1&tex=512, with version 7; copy.js has
        // the same body and so the same hash.
        byte[] manifest = Manifest(Entry("/assets/a.js", Old, new[] { "", "orig=1&tex=512" }, "7"), Entry("/assets/copy.js", Old));
        Handler handler = new Handler(r => r.RequestUri.AbsolutePath.StartsWith("/.well-known/")
            ? Make.Response(HttpStatusCode.OK, manifest, "application/json") : Make.Response(HttpStatusCode.OK, Old));
        ResourceCache cache = new ResourceCache(Origin, Make.Temp(), handler);
        Assert.True(await cache.CheckAsync());
        Assert.Equal(new string('a', 64), cache.Revision);
        // The parameters come in another order and v=7 matches the version, so the query is
        // compared apart from v and regardless of this order.
        ResourceEntry entry = cache.Match("GET", Origin + "/assets/a.js?tex=512&orig=1&v=7");
        Assert.NotNull(entry);
        Assert.Same(entry, cache.Match("GET", Origin + "/assets/a.js?v=" + entry.sha256));
        Assert.Null(cache.Match("GET", Origin + "/assets/a.js?v=8"));
        Assert.Null(cache.Match("GET", Origin + "/assets/a.js?tex=256"));
        Assert.Null(cache.Match("POST", Origin + "/assets/a.js"));
        string file = await cache.EnsureAsync(entry);
        Assert.Equal(Old, File.ReadAllBytes(file));
        // copy.js shares the hash, so it resolves to the same stored file and only one asset
        // download happens.
        Assert.Equal(file, await cache.EnsureAsync(cache.Match("GET", Origin + "/assets/copy.js")));
        Assert.Equal(1, handler.Requests.Count(r => r.RequestUri.AbsolutePath.StartsWith("/assets/")));
        Assert.True(cache.IsStored(entry));
    }

    [Fact]
    public async Task ManifestIsTakenWholeOrNotAtAll() {
        byte[] manifest = Manifest(Entry("/assets/a.js", Old));
        HttpResponseMessage next = null;
        // Unless next is set, the handler answers 304 only when If-None-Match holds the quoted
        // SHA-256 of the manifest bytes, so the cache must send the hash of what it stored.
        Handler handler = new Handler(r => next ?? (Header(r, "If-None-Match") == "\"" + ContentKeys.Sha256Hex(manifest) + "\""
            ? Make.Response(HttpStatusCode.NotModified) : Make.Response(HttpStatusCode.OK, manifest, "application/json")));
        ResourceCache cache = new ResourceCache(Origin, Make.Temp(), handler);
        Assert.True(await cache.CheckAsync());
        Assert.False(cache.ManifestUnchanged);
        Assert.True(await cache.CheckAsync());
        Assert.True(cache.ManifestUnchanged);
        // The new manifest lists /index.html, a path AllowedPath refuses, so the whole manifest is
        // refused and the old entries stay in force.
        next = Make.Response(HttpStatusCode.OK, Manifest(Entry("/assets/b.js", Old), Entry("/index.html", Old)), "application/json");
        await Assert.ThrowsAsync<IOException>(() => cache.CheckAsync());
        Assert.NotNull(cache.Match("GET", Origin + "/assets/a.js"));
        Assert.Null(cache.Match("GET", Origin + "/assets/b.js"));
        // A 404 makes CheckAsync return false and clears both the entries and the revision.
        next = Make.Response(HttpStatusCode.NotFound);
        Assert.False(await cache.CheckAsync());
        Assert.Null(cache.Match("GET", Origin + "/assets/a.js"));
        Assert.Null(cache.Revision);
    }

    [Fact]
    public async Task DownloadsOfTheWrongHashOrSizeAreRefused() {
        byte[] body = Make.Utf8("abcdef");
        byte[] served = body;
        Handler handler = new Handler(r => r.RequestUri.AbsolutePath.StartsWith("/.well-known/")
            ? Make.Response(HttpStatusCode.OK, Manifest(Entry("/assets/a.js", body)), "application/json") : Make.Response(HttpStatusCode.OK, served));
        ResourceCache cache = new ResourceCache(Origin, Make.Temp(), handler);
        await cache.CheckAsync();
        ResourceEntry entry = cache.Match("GET", Origin + "/assets/a.js");
        // Same length with one byte changed, then one byte too many: both downloads are refused
        // and nothing is stored.
        served = Make.Utf8("abcdeX");
        await Assert.ThrowsAsync<IOException>(() => cache.EnsureAsync(entry));
        served = Make.Utf8("abcdefg");
        await Assert.ThrowsAsync<IOException>(() => cache.EnsureAsync(entry));
        Assert.False(cache.IsStored(entry));
    }

    /// <summary>
    /// With Delta, a changed manifest arrives as a patch of the stored one, and a changed file as
    /// a patch of its earlier version; a patch that does not apply falls back to the full file.
    /// Without ManualDecode no patch is asked for.
    /// </summary>
    [Fact]
    public async Task DeltaManifestAndFilesAreAppliedWithAFallback() {
        byte[] other = Make.Utf8("var other = 1;"), otherNew = Make.Utf8("var other = 2;");
        byte[] first = Manifest(Entry("/assets/a.js", Old), Entry("/assets/b.js", other));
        byte[] second = Manifest(Entry("/assets/a.js", New), Entry("/assets/b.js", otherNew));
        bool changed = false;
        // The handler answers a changed manifest with a Brotli-compressed patch only when the
        // request carries the accept header, and any asset request carrying the have header with a
        // patch; b.js gets a patch whose ops rebuild the old body, which cannot match the target
        // hash in its header.
        Handler handler = new Handler(r => {
            string path = r.RequestUri.AbsolutePath, have = Header(r, DeltaPatch.HaveHeader);
            HttpResponseMessage response;
            if (path.StartsWith("/.well-known/") && changed && Header(r, DeltaPatch.AcceptHeader) != null) {
                response = Make.Response(HttpStatusCode.OK, Make.Brotli(Patch(first, second, Insert(second), End)), DeltaPatch.MediaType, "br");
                response.Headers.TryAddWithoutValidation("ETag", "\"" + ContentKeys.Sha256Hex(second) + "\"");
            } else if (path.StartsWith("/.well-known/")) response = Make.Response(HttpStatusCode.OK, changed ? second : first, "application/json");
            else if (have != null && path == "/assets/a.js") response = Make.Response(HttpStatusCode.OK, OldToNew(), DeltaPatch.MediaType);
            else if (have != null) response = Make.Response(HttpStatusCode.OK, Patch(other, otherNew, Insert(other), End), DeltaPatch.MediaType);
            else response = Make.Response(HttpStatusCode.OK, Make.Gzip(path == "/assets/a.js" ? (changed ? New : Old) : (changed ? otherNew : other)), "application/javascript", "gzip");
            return response;
        });
        ResourceCache cache = new ResourceCache(Origin, Make.Temp(), handler, new ResourceCacheOptions { ManualDecode = true, Delta = true });
        await cache.CheckAsync();
        // Storing the first versions gives the later patches a source to apply to.
        await cache.EnsureAsync(cache.Match("GET", Origin + "/assets/a.js"));
        await cache.EnsureAsync(cache.Match("GET", Origin + "/assets/b.js"));
        changed = true;
        Assert.True(await cache.CheckAsync());
        Assert.Equal(1, cache.DeltaApplied);
        Assert.Equal(New, File.ReadAllBytes(await cache.EnsureAsync(cache.Match("GET", Origin + "/assets/a.js"))));
        Assert.Equal(otherNew, File.ReadAllBytes(await cache.EnsureAsync(cache.Match("GET", Origin + "/assets/b.js"))));
        // a.js was patched, while b.js fell back to the full gzip download and still ends as
        // otherNew.
        Assert.Equal(2, cache.DeltaApplied);
        Assert.Equal(1, cache.DeltaFallbacks);
        changed = false;
        ResourceCache plain = new ResourceCache(Origin, Make.Temp(), handler, new ResourceCacheOptions { Delta = true });
        await plain.CheckAsync();
        changed = true;
        Assert.True(await plain.CheckAsync());
        // The a.js hash from the second manifest shows the plain cache still took the change in
        // full.
        Assert.Equal(ContentKeys.Sha256Hex(New), plain.Match("GET", Origin + "/assets/a.js").sha256);
    }

    [Fact]
    public void PathRulesAndTheirExtras() {
        // The built-in rules: /assets/ and the models3d parts API pass, while other API paths,
        // HTML, hidden segments and '..' do not.
        Assert.True(ResourceCache.AllowedPath("/assets/a.js"));
        Assert.True(ResourceCache.AllowedPath("/api/world/models3d/parts/x.glb"));
        Assert.False(ResourceCache.AllowedPath("/api/other/x.glb"));
        Assert.False(ResourceCache.AllowedPath("/index.html"));
        Assert.False(ResourceCache.AllowedPath("/.hidden/a.js"));
        Assert.False(ResourceCache.AllowedPath("/a/../b.js"));
        // Extra extensions widen the allowed file types and extra prefixes add API folders, but
        // only for files directly inside the prefix and still only of allowed types.
        ResourceCacheOptions options = new ResourceCacheOptions();
        options.ExtraExtensions.Add("dat");
        options.ExtraApiPrefixes.Add("/api/foo/");
        ResourceCache cache = new ResourceCache(Origin, Make.Temp(), new Handler(r => null), options);
        Assert.True(cache.Allowed("/x/a.dat"));
        Assert.True(cache.Allowed("/api/foo/x.glb"));
        Assert.True(cache.Allowed("/api/world/town-assets/a.dat"));
        Assert.False(cache.Allowed("/api/foo/a/x.glb"));
        Assert.False(cache.Allowed("/api/foo/x.json"));
        Assert.False(cache.Allowed("/x/a.html"));
        Assert.False(new ResourceCache(Origin, Make.Temp(), new Handler(r => null)).Allowed("/x/a.dat"));
    }
}
}
