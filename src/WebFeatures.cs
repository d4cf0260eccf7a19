/*
 * Reuses game files the browser has already downloaded, without changing what the page gets.
 * Observe watches finished responses, meters them, and buffers the eligible ones up to a size
 * limit. Learn then files each one either in the memory store, keyed by URL plus
 * cookie/authorization scope ("revalidate"), or in the disk store after a SHA-256 check
 * ("verified"). TryBegin intercepts only URLs recorded in learnedUrls, and Handle either serves a
 * stored copy or asks upstream conditionally, giving the browser nothing whenever the outcome is
 * unclear. Apply, called by the constructor, must run before anything else and may be re-run to
 * switch stores on or off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ZenvaRen {
internal sealed class WebFeatures : IDisposable {
    /// <summary>
    /// Cap on learnedUrls: Remember empties the whole set when this is reached, so after 20000 URLs
    /// the set starts over, while the reload in Apply just stops adding.
    /// </summary>
    const int MaxLearnedUrls = 20000;
    readonly ConditionalProxy proxy = new ConditionalProxy();
    /// <summary>
    /// The gate for interception: a URL not in this set always goes straight to the network. Every
    /// access locks the set itself.
    /// </summary>
    readonly HashSet<string> learnedUrls = new HashSet<string>(StringComparer.Ordinal);
    readonly string origin;
    readonly string baseDirectory;
    readonly Func<string> launcherToken;
    MemoryContentStore memory;
    VerifiedDiskStore disk;
    /// <summary>
    /// After the third hash mismatch, verifiedTripped is set and stays set, so Apply never creates
    /// the disk store again.
    /// </summary>
    int verifiedMismatches;
    bool verifiedTripped;
    public readonly TrafficMeter Meter = new TrafficMeter();
    public LauncherConfig Config { get; private set; }
    /// <summary>
    /// Plain counters, reported through Counters().
    /// </summary>
    public long ProxyRequests, Proxy304, Proxy200, ProxyFallbacks, ProxyWireBytes;
    public long LocalServes, BytesNotDownloaded, Learned;

    public WebFeatures(string origin, string baseDirectory, LauncherConfig config, Func<string> launcherToken) {
        this.origin = origin;
        this.baseDirectory = baseDirectory;
        this.launcherToken = launcherToken;
        try {
            // Raises the per-host connection limit to at least 8. Any failure, such as an origin
            // that is not a valid URI, is ignored so the config is still applied.
            var service = ServicePointManager.FindServicePoint(new Uri(origin));
            service.ConnectionLimit = Math.Max(service.ConnectionLimit, 8);
        } catch (Exception) {
        }
        Apply(config);
    }

    public void Apply(LauncherConfig config) {
        // A null config becomes LauncherConfig.Fallback, which Handle detects through IsFallback.
        Config = config ?? LauncherConfig.Fallback;
        // dropped means a store was removed, so learned URLs may point at nothing. replaced means
        // a new disk store was created, and its keys must be loaded.
        bool dropped = false, replaced = false;
        if (Config.Revalidate) {
            if (memory == null) memory = new MemoryContentStore();
            memory.MaxEntries = Config.RevalidateMaxEntries;
        } else if (memory != null) {
            memory.Clear();
            memory = null;
            dropped = true;
        }
        if (Config.VerifiedStore && !verifiedTripped) {
            if (disk == null) {
                // If construction throws, disk stays null and Verifying stays false.
                try {
                    disk = new VerifiedDiskStore(origin, baseDirectory);
                    replaced = true;
                } catch (Exception) {
                    disk = null;
                }
            }
            if (disk != null) disk.MaxBytes = Config.VerifiedMaxBytes;
        } else if (disk != null) {
            disk = null;
            dropped = true;
        }
        // A drop clears the whole set, including URLs held by the surviving memory store. Example:
        // turning off the verified store leaves memory entries that TryBegin can no longer reach
        // until Observe learns those URLs again.
        if (dropped || replaced) lock (learnedUrls) {
            if (dropped) learnedUrls.Clear();
            if (disk != null) {
                try {
                    // If enumeration throws, the keys added so far are kept.
                    foreach (string url in disk.Keys()) if (learnedUrls.Count < MaxLearnedUrls) learnedUrls.Add(url);
                } catch (Exception) {
                }
            }
        }
    }

    void Remember(string url) {
        lock (learnedUrls) {
            if (learnedUrls.Count >= MaxLearnedUrls) learnedUrls.Clear();
            learnedUrls.Add(url);
        }
    }

    void Forget(string url) {
        lock (learnedUrls) learnedUrls.Remove(url);
    }

    /// <summary>
    /// The URL is forgotten first so later requests bypass interception. Disk removal runs on the
    /// thread pool, while memory removal runs inline.
    /// </summary>
    void Drop(StoredResponse stored) {
        Forget(stored.Url);
        if (stored.Kind == "verified") {
            var store = disk;
            if (store != null) {
                Task.Run(() => { try { store.Remove(stored.Key); } catch (Exception) { } });
            }
        } else if (memory != null) {
            memory.Remove(stored.Key);
        }
    }

    void CountMismatch() {
        // Example: the first and second calls return early; the third sets verifiedTripped, drops
        // disk and clears every learned URL. Later calls return at once.
        if (++verifiedMismatches < 3 || verifiedTripped) return;
        verifiedTripped = true;
        disk = null;
        lock (learnedUrls) learnedUrls.Clear();
    }

    /// <summary>
    /// Any kind other than "verified" is checked against the memory store's flag.
    /// </summary>
    bool KindLive(string kind) {
        return kind == "verified" ? Verifying : Revalidating;
    }

    public bool MeterOn { get { return Config.Meter; } }
    bool Revalidating { get { return Config.Revalidate && memory != null; } }
    bool Verifying { get { return Config.VerifiedStore && disk != null && !verifiedTripped; } }

    /// <summary>
    /// Returns "" when injection is off or the URL is not absolute; otherwise the path and the
    /// current headers decide the result.
    /// </summary>
    public string ExtraHeaders(string url, string existing) {
        if (!Config.InjectHeaders) return "";
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return "";
        return Config.ExtraHeaders(uri.AbsolutePath, existing);
    }

    static HeaderList Headers(IEnumerable<KeyValuePair<string, string>> raw) { return new HeaderList(raw); }

    /// <summary>
    /// Runs synchronously in WebResourceRequested, with the cheap checks first. Document requests
    /// are never intercepted, and any exception leaves the request untouched.
    /// </summary>
    public void TryBegin(CoreWebView2 core, CoreWebView2Environment env, CoreWebView2WebResourceRequestedEventArgs e) {
        try {
            if (!Revalidating && !Verifying) return;
            if (e.ResourceContext == CoreWebView2WebResourceContext.Document) return;
            string url = e.Request.Uri;
            lock (learnedUrls) if (!learnedUrls.Contains(url)) return;
            var request = Headers(e.Request.Headers);
            string path;
            // The path out value is discarded here; Handle works out the scope from the cookies.
            bool r = Revalidating && ConditionalRules.Eligible(origin, e.Request.Method, url, request, Config.RevalidateAllow, Config.RevalidateDeny, out path);
            bool v = Verifying && ConditionalRules.Eligible(origin, e.Request.Method, url, request, Config.VerifiedAllow, Config.VerifiedDeny, out path);
            if (!r && !v) return;
            // Handle is async void and returns at its first await; its finally block always
            // completes this deferral.
            var deferral = e.GetDeferral();
            Handle(core, env, e, deferral, url, request, r, v);
        } catch (Exception) {
        }
    }

    async void Handle(CoreWebView2 core, CoreWebView2Environment env, CoreWebView2WebResourceRequestedEventArgs e,
                       CoreWebView2Deferral deferral, string url, HeaderList request, bool r, bool v) {
        try {
            StoredResponse stored = null;
            string cookieHeader = null, scope = null;
            var cookies = await core.CookieManager.GetCookiesAsync(url);
            var pairs = cookies.Select(c => new KeyValuePair<string, string>(c.Name, c.Value)).ToList();
            // The cookie header is sent upstream. The scope built from the same cookies plus
            // Authorization matches the memory key Learn used.
            cookieHeader = string.Join("; ", pairs.Select(p => p.Key + "=" + p.Value).ToArray());
            scope = ContentKeys.Scope(pairs, request.Get("Authorization"));
            // A local copy is taken because CountMismatch or Apply may set disk to null during the
            // awaits.
            var verified = disk;
            if (v && verified != null)
                stored = await Task.Run(() => verified.Find(url));
            if (stored == null && r && memory != null) stored = memory.Find(ContentKeys.Key(url, scope));
            // Rechecked because the store may have been switched off. With no live entry, the
            // deferral completes without a response and the browser fetches normally.
            if (stored != null && KindLive(stored.Kind)) {
                // Immutable verified copies are served with no network contact at all.
                if (stored.Kind == "verified" && stored.Immutable && Config.VerifiedServeImmutable) {
                    Serve(env, e, url, stored.Headers, stored.Body, "local");
                    LocalServes++;
                    BytesNotDownloaded += stored.Body.Length;
                } else {
                    ProxyRequests++;
                    int maxBody = stored.Kind == "verified" ? Config.VerifiedMaxBody : Config.RevalidateMaxBody;
                    // After 30 seconds cancellation throws, which the catch below counts as a
                    // fallback.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30))) {
                        ProxyResult result = await proxy.FetchAsync(url, ConditionalRules.UpstreamHeaders(request, stored), cookieHeader,
                                                                  launcherToken(), maxBody, cts.Token);
                        // Config may have changed during the await. If so, the result is discarded
                        // and the browser loads the file itself.
                        if (Config.IsFallback || !KindLive(stored.Kind)) {
                            ProxyFallbacks++;
                        } else {
                            ProxyWireBytes += result.WireBytes;
                            if (result.Outcome == "304") {
                                Proxy304++;
                                // The whole stored body counts as saved, whatever the 304 cost on
                                // the wire.
                                BytesNotDownloaded += stored.Body.Length;
                                Serve(env, e, url, stored.Headers, stored.Body, "revalidated");
                            } else if (result.Outcome == "200") {
                                string fresh;
                                string freshKind = ConditionalRules.LearnKind(result.Status, result.Headers, out fresh);
                                // Non-verified responses pass trivially. Verified ones pass only
                                // if the body's SHA-256 equals the hash LearnKind returned.
                                bool hashGood = freshKind != "verified" || ContentKeys.Sha256Hex(result.Body) == fresh;
                                // Example: stored "verified" but the fresh response is now
                                // "revalidate". The entry is dropped, no response is set, and the
                                // browser performs its own request.
                                if (freshKind == stored.Kind && hashGood) {
                                    Proxy200++;
                                    Serve(env, e, url, ConditionalRules.StoredHeaders(result.Headers), result.Body, "refreshed");
                                    Learn(url, scope, result.Status, result.Headers, result.Body, r, v);
                                } else {
                                    // Only hash failures move toward the trip; other kind changes
                                    // only drop the entry.
                                    if (freshKind == "verified" && !hashGood) CountMismatch();
                                    ProxyFallbacks++;
                                    Drop(stored);
                                }
                            } else {
                                ProxyFallbacks++;
                                Drop(stored);
                            }
                        }
                    }
                }
            }
        } catch (Exception) {
            // Unless Serve already ran, no response is set, so the browser loads the URL itself.
            ProxyFallbacks++;
        } finally {
            try { deferral.Complete(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Every served copy is answered as 200 OK with the stored headers, its length and the marker,
    /// followed by any injected headers.
    /// </summary>
    void Serve(CoreWebView2Environment env, CoreWebView2WebResourceRequestedEventArgs e, string url, HeaderList headers, byte[] body, string marker) {
        string header = ConditionalRules.ServeHeaders(headers, body.Length, marker);
        // The body array is wrapped read-only rather than copied.
        e.Response = env.CreateWebResourceResponse(new MemoryStream(body, false), 200, "OK", header + ExtraHeaders(url, header));
    }

    /// <summary>
    /// A verified body over VerifiedMaxBody falls through to the revalidate test, which fails
    /// because the kind differs, so nothing is stored.
    /// </summary>
    void Learn(string url, string scope, int status, HeaderList response, byte[] body, bool r, bool v) {
        string hash;
        string kind = ConditionalRules.LearnKind(status, response, out hash);
        if (kind == "verified" && v && disk != null && body.Length <= Config.VerifiedMaxBody) {
            // A body whose hash differs from the declared one is counted and never stored.
            if (ContentKeys.Sha256Hex(body) != hash) {
                CountMismatch();
                return;
            }
            var store = disk;
            // Verified entries are keyed by URL alone, while memory entries also carry the scope.
            var item = new StoredResponse { Key = url, Url = url, Kind = "verified", ETag = response.Get("ETag"), Sha256 = hash,
                                            Immutable = ConditionalRules.IsImmutable(response), Headers = ConditionalRules.StoredHeaders(response), Body = body };
            Task.Run(() => { try { store.Offer(item); } catch (Exception) { } });
            // Remembered before the background write finishes. A request in that gap finds no
            // entry and completes without a response.
            Remember(url);
            Learned++;
            return;
        }
        if (kind == "revalidate" && r && memory != null && body.Length <= Config.RevalidateMaxBody) {
            memory.Offer(new StoredResponse { Key = ContentKeys.Key(url, scope), Url = url, Kind = "revalidate", ETag = response.Get("ETag"),
                                              Headers = ConditionalRules.StoredHeaders(response), Body = body });
            Remember(url);
            Learned++;
        }
    }

    public async void Observe(CoreWebView2 core, CoreWebView2WebResourceResponseReceivedEventArgs e) {
        try {
            // Returns early only when metering and both stores are off.
            if (!Config.Meter && !Revalidating && !Verifying) return;
            string url = e.Request.Uri;
            string method = e.Request.Method;
            var response = Headers(e.Response.Headers);
            int status = e.Response.StatusCode;
            string launcherCache = response.Get(ConditionalRules.MarkerHeader);
            if (Config.Meter) {
                long bytes = -1;
                string contentLength = response.Get("Content-Length");
                long parsed;
                if (contentLength != null && long.TryParse(contentLength, out parsed)) bytes = parsed;
                // Classifies the source as the launcher cache header, a resource-cache hash header,
                // or otherwise the network.
                string via = launcherCache != null ? ("launcher-" + launcherCache) : (response.Has("X-ZenvaRen-Resource-SHA256") ? "launcher-resource-cache" : "network");
                Meter.Record(method, TrafficMeter.Normalize(url, origin), via, status, bytes);
            }
            // Responses carrying the launcher cache header are metered but never learned.
            if (launcherCache != null || (!Revalidating && !Verifying)) return;
            var request = Headers(e.Request.Headers);
            string ignored;
            bool r = Revalidating && ConditionalRules.Eligible(origin, method, url, request, Config.RevalidateAllow, Config.RevalidateDeny, out ignored);
            bool v = Verifying && ConditionalRules.Eligible(origin, method, url, request, Config.VerifiedAllow, Config.VerifiedDeny, out ignored);
            if (!r && !v) return;
            // The hash returned here is ignored; Learn recomputes the kind and hash.
            string kind = ConditionalRules.LearnKind(status, response, out ignored);
            if (kind == null || (kind == "verified" && !v) || (kind == "revalidate" && !r)) return;
            int maxBody = kind == "verified" ? Config.VerifiedMaxBody : Config.RevalidateMaxBody;
            string contentLengthHeader = response.Get("Content-Length");
            long declared;
            // Rejects before reading when the declared length already exceeds the limit.
            if (contentLengthHeader != null && long.TryParse(contentLengthHeader, out declared) && declared > maxBody) return;
            Task<System.IO.Stream> contentTask;
            // The content is requested before the first await. Failure to obtain it just skips
            // learning.
            try { contentTask = e.Response.GetContentAsync(); } catch (Exception) { return; }
            string scope = null;
            if (kind == "revalidate") scope = await Scope(core, url, request);
            byte[] body;
            using (var stream = await contentTask) {
                if (stream == null) return;
                using (var buffer = new MemoryStream()) {
                    var chunk = new byte[65536];
                    int read;
                    while ((read = stream.Read(chunk, 0, chunk.Length)) > 0) {
                        // Guards against a missing or wrong Content-Length. Example: maxBody
                        // 1,000,000 with 983,040 bytes read; a further 65,536 would exceed it, so
                        // nothing is learned.
                        if (buffer.Length + read > maxBody) return;
                        buffer.Write(chunk, 0, read);
                    }
                    body = buffer.ToArray();
                }
            }
            // If cookies or Authorization changed during the download, the body is not stored, so
            // it is never filed under the wrong scope.
            if (kind == "revalidate" && scope != (await Scope(core, url, request))) return;
            Learn(url, scope, status, response, body, r, v);
        } catch (Exception) {
        }
    }

    static async Task<string> Scope(CoreWebView2 core, string url, HeaderList request) {
        var cookies = await core.CookieManager.GetCookiesAsync(url);
        return ContentKeys.Scope(cookies.Select(c => new KeyValuePair<string, string>(c.Name, c.Value)), request.Get("Authorization"));
    }

    /// <summary>
    /// Waits the configured delay, then walks the paths in order. It skips paths with no match,
    /// already stored, or over the byte budget, and stops on stop(), on Prefetch being switched
    /// off, or on the first failure.
    /// </summary>
    public async Task PrefetchAsync(ResourceCache cache, Func<bool> stop) {
        if (!Config.Prefetch || cache == null) return;
        await Task.Delay(TimeSpan.FromSeconds(Config.PrefetchDelaySeconds));
        long fetched = 0;
        // Snapshot taken because Apply may replace Config while this loop awaits.
        foreach (string path in Config.PrefetchPaths.ToArray()) {
            if (stop() || !Config.Prefetch) break;
            ResourceEntry entry = cache.Match("GET", origin + path);
            // Example: budget 10 MB with 8 MB fetched; a 3 MB entry is skipped, but a later 1 MB
            // entry is still fetched.
            if (entry == null || cache.IsStored(entry) || fetched + entry.bytes > Config.PrefetchMaxBytes) continue;
            try {
                await cache.EnsureAsync(entry);
                fetched += entry.bytes;
            } catch (Exception) {
                break;
            }
        }
    }

    /// <summary>
    /// Returns a snapshot of the counters and store sizes, with zero for any store that is off.
    /// </summary>
    public Dictionary<string, object> Counters() {
        return new Dictionary<string, object> {
            { "config", Config.Summary() },
            { "proxyRequests", ProxyRequests }, { "proxy304", Proxy304 }, { "proxy200", Proxy200 }, { "proxyFallbacks", ProxyFallbacks },
            { "proxyWireBytes", ProxyWireBytes }, { "localServes", LocalServes }, { "bytesNotDownloaded", BytesNotDownloaded },
            { "learned", Learned }, { "memoryEntries", memory != null ? memory.Count : 0 }, { "verifiedEntries", disk != null ? disk.Count : 0 },
            { "verifiedTripped", verifiedTripped }
        };
    }

    public void Dispose() { proxy.Dispose(); }
}
}
