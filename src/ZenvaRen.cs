/*
 * Decides at startup which game server the launcher uses and answers questions about its URLs.
 * StartupServer probes the production target once, through a marker file and a JSON endpoint. It
 * falls back to the preview target unless a flag file under local app data shows an earlier
 * success, which makes the switch one-way. TempCleanup removes old per-target browser folders in
 * the temp directory on a background task. TrafficMeter collects per-route request counts from
 * several threads under one lock and writes them as capped, rotated JSON reports.
 */
using System;
using System.Net;
using System.Linq;
using System.IO;
using System.Web;
using System.Text;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;
using System.Security.Authentication;

namespace ZenvaRen {
    /// <summary>
    /// Holds one server origin and the fixed paths derived from it; the private constructor means
    /// Preview and Production are the only instances, so reference equality identifies a target.
    /// </summary>
    public sealed class ServerTarget {
        /// <summary>
        /// The probe requests Origin plus this path and expects the body to equal CutoverValue
        /// exactly, compared ordinally.
        /// </summary>
        public const string CutoverPath = "/.well-known/zenvaren-launcher-production-v1";
        public const string CutoverValue = "zenvaren-production-v1:active";

        public static readonly ServerTarget Preview = new ServerTarget("https://preview.example");
        public static readonly ServerTarget Production = new ServerTarget("https://game.example");

        public readonly string Origin;
        public bool IsPrivateStage { get { return false; } }

        private ServerTarget(string origin) { Origin = origin; }

        public string World { get { return Origin + "/world"; } }
        public string Start { get { return Origin + "/api/account/discord/login?from=%2Fworld"; } }
        public string Callback { get { return Origin + "/api/account/discord/callback"; } }

        public bool SameOrigin(string raw) {
            Uri u;
            if (raw == null || raw.Length > 2048 || !Uri.TryCreate(raw, UriKind.Absolute, out u)) return false;
            if (IsPrivateStage
                ? u.Scheme != "http" || u.Host != "127.0.0.1" || u.Port != 18084
                : u.Scheme != "https" || !u.IsDefaultPort) return false;
            return u.GetLeftPart(UriPartial.Authority) == Origin && u.UserInfo.Length == 0;
        }

        /// <summary>
        /// Accepts only the root and the world page with or without a trailing slash; query and
        /// fragment are ignored because only AbsolutePath is checked.
        /// </summary>
        public bool IsGameDocument(string raw) {
            if (!SameOrigin(raw)) return false;
            string path = new Uri(raw).AbsolutePath;
            return path == "/" || path == "/world" || path == "/world/";
        }

        /// <summary>
        /// Also accepts deeper /world/ paths, but rejects any containing '%' (AbsolutePath stays
        /// escaped, so encoded characters show up here) or a backslash.
        /// </summary>
        public bool IsReloadableGameDocument(string raw) {
            if (!SameOrigin(raw)) return false;
            string path = new Uri(raw).AbsolutePath;
            return path == "/" || path == "/world"
                || (path.StartsWith("/world/", StringComparison.Ordinal)
                    && path.IndexOf('%') < 0 && path.IndexOf('\\') < 0);
        }

        /// <summary>
        /// Matches only the login path with no fragment and one of three spellings of the world
        /// redirect query, so any extra parameter fails the match.
        /// </summary>
        public bool IsLegacyLogin(string raw) {
            if (!SameOrigin(raw)) return false;
            Uri u = new Uri(raw);
            return u.AbsolutePath == "/api/account/discord/login"
                && u.Fragment == "" && (u.Query == "?from=%2Fworld" || u.Query == "?from=%2fworld" || u.Query == "?from=/world");
        }

        public static bool IsActivationMarker(string text) {
            return string.Equals(text, CutoverValue, StringComparison.Ordinal);
        }

        // Only the production target is probed: the activation marker must be served,
        // and the account endpoint must then answer with JSON.
        public async Task<bool> CheckProductionReady() {
            // Preview needs no probe and is always reported ready.
            if (this != Production) return true;
            try {
                using (HttpClientHandler h = new HttpClientHandler()) {
                    // With redirects off, a 3xx answer counts as not ready instead of following
                    // it; cookies and credentials are kept off so the probe carries no session.
                    h.AllowAutoRedirect = false; h.UseCookies = false; h.UseDefaultCredentials = false;
                    using (HttpClient c = new HttpClient(h)) {
                        // A marker body longer than 128 bytes makes the buffered read fail with
                        // HttpRequestException, which the catch turns into false.
                        c.MaxResponseContentBufferSize = 128;
                        // The 5-second token covers both requests together, not each one
                        // separately.
                        using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(5))) {
                            c.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
                            using (HttpResponseMessage m = await c.GetAsync(Origin + CutoverPath, HttpCompletionOption.ResponseContentRead, cts.Token)) {
                                if (m.StatusCode != HttpStatusCode.OK || m.Content.Headers.ContentType == null
                                    || !string.Equals(m.Content.Headers.ContentType.MediaType, "text/plain", StringComparison.OrdinalIgnoreCase)
                                    || !IsActivationMarker(await m.Content.ReadAsStringAsync())) return false;
                            }
                            // Only headers are read here; 401 also counts as ready because it
                            // shows the endpoint answers JSON without a session.
                            using (HttpResponseMessage m = await c.GetAsync(Origin + "/api/auth/user", HttpCompletionOption.ResponseHeadersRead, cts.Token)) {
                                return (m.StatusCode == HttpStatusCode.OK || m.StatusCode == HttpStatusCode.Unauthorized)
                                    && m.Content.Headers.ContentType != null
                                    && string.Equals(m.Content.Headers.ContentType.MediaType, "application/json", StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }
                }
            } catch (HttpRequestException) { return false; }
            catch (TaskCanceledException) { return false; }
        }
    }

    internal static class StartupServer {
        /// <summary>
        /// Throws IOException when no local app data folder exists, so the caller gets an exception
        /// instead of a fallback target.
        /// </summary>
        internal static Task<ServerTarget> Select() {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(local)) throw new IOException("Local application data is not available.");
            string path = Path.Combine(local, "ZenvaRenMMO", "production-activated-v1");
            return Select(path, ServerTarget.Production.CheckProductionReady);
        }

        // Settlements, in order:
        //   1. flag present                          -> Production;
        //   2. ready is true within the 5.5s gate    -> latch, Production;
        //   3. ready false or gate closed, no latch  -> Preview;
        //   4. ready false or gate closed, latched   -> Production.
        internal static async Task<ServerTarget> Select(string path, Func<Task<bool>> probe) {
            // A latched flag skips the probe entirely, so production stays selected even if it
            // later stops answering.
            if (IsLatched(path)) return ServerTarget.Production;
            Task<bool> ready = probe();
            // The probe keeps running after the 5.5 s gate closes. The default probe's own 5 s
            // token normally ends it first, so the gate rarely decides.
            Task finished = await Task.WhenAny(ready, Task.Delay(5500));
            if (!ReferenceEquals(finished, ready) || !await ready) {
                // The flag is checked again because another launcher instance may have created it
                // while this one was waiting.
                return IsLatched(path) ? ServerTarget.Production : ServerTarget.Preview;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try {
                // CreateNew fails if the file already exists. The catch rethrows only when the
                // flag is still absent, so losing a creation race to another instance is not an
                // error.
                using (FileStream f = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) f.Flush(true);
            } catch (IOException) { if (!IsLatched(path)) throw; }
            return ServerTarget.Production;
        }

        private static bool IsLatched(string path) {
            try {
                // Opening with FileShare.ReadWrite lets this check succeed while another process
                // holds the flag open for writing.
                using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return true;
            } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; }
        }
    }

    public static class TempCleanup {
        /// <summary>
        /// Matches whole names only: a target word and exactly 32 lowercase hex digits, so an
        /// uppercase or shorter suffix is left alone.
        /// </summary>
        private static readonly Regex Leak = new Regex(@"\AZenvaRen-(?:Preview|Production)-[0-9a-f]{32}\z",
            RegexOptions.CultureInvariant);

        public static bool IsLeakedName(string name) { return name != null && Leak.IsMatch(name); }

        /// <summary>
        /// A folder counts as in use only when the browser lockfile exists and cannot be opened
        /// exclusively; access denied is treated the same way.
        /// </summary>
        private static bool InUse(string dir) {
            string lock_ = Path.Combine(dir, "EBWebView", "lockfile");
            try {
                if (!File.Exists(lock_)) return false;
                FileStream f = new FileStream(lock_, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                f.Dispose();
                return false;
            } catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        /// <summary>
        /// Returns how many folders were deleted. A failure on one folder is caught inside the loop
        /// so the rest are still tried, and an unreadable root yields 0.
        /// </summary>
        public static int Sweep(string root, DateTime utcNow, TimeSpan minAge) {
            int removed = 0;
            try {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return 0;
                foreach (string dir in Directory.GetDirectories(root)) {
                    try {
                        string name = Path.GetFileName(dir);
                        if (!IsLeakedName(name)) continue;
                        DirectoryInfo di = new DirectoryInfo(dir);
                        // Reparse points are skipped so that only real directories are deleted
                        // recursively.
                        if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        // With minAge of one hour, a folder last written 30 minutes ago is kept
                        // until a later sweep.
                        if (utcNow - di.LastWriteTimeUtc < minAge) continue;
                        if (InUse(dir)) continue;
                        Directory.Delete(dir, true);
                        removed++;
                    } catch (IOException) { /* locked or raced: next sweep */ }
                    catch (UnauthorizedAccessException) { /* same */ }
                }
            } catch (IOException) { /* unreadable TEMP root */ }
            catch (UnauthorizedAccessException) { /* same */ }
            return removed;
        }

        public static void SweepInBackground() {
            // Setting the variable to exactly "1" keeps all temp folders; any other value still
            // sweeps.
            if (Environment.GetEnvironmentVariable("PW_LAUNCHER_KEEP_TEMP") == "1") return;
            // The sweep is not awaited, and any exception is swallowed so cleanup can never stop
            // startup.
            Task.Run(() => { try { Sweep(Path.GetTempPath(), DateTime.UtcNow, TimeSpan.FromHours(1)); }
                             catch (Exception) { } });
        }
    }

    public sealed class TrafficMeter {
        public const int MaxRows = 500;

        /// <summary>
        /// Holds the counters for one method, path and source; it is only mutated under gate.
        /// </summary>
        private sealed class Row { public string method, path, source;
            public long requests, bytes, unknownBytes;
            public Dictionary<int, long> statuses = new Dictionary<int, long>(); }
        private readonly Dictionary<string, Row> rows = new Dictionary<string, Row>(StringComparer.Ordinal);
        private readonly object gate = new object();
        private readonly DateTime started = DateTime.UtcNow;
        private long dropped;

        /// <summary>
        /// Returns a label for URLs on other schemes or origins. Otherwise the query is dropped and
        /// variable path segments are masked so that similar requests share one row.
        /// </summary>
        public static string Normalize(string url, string origin) {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return "(invalid)";
            if (u.Scheme != "http" && u.Scheme != "https") return "(" + u.Scheme + ")";
            if (u.GetLeftPart(UriPartial.Authority) != origin) return "(other-origin) " + u.Host;
            string[] segs = u.AbsolutePath.Split('/');
            for (int i = 0; i < segs.Length; i++) {
                string s = segs[i];
                // Digits are tested before hex because an all-digit segment would also match the
                // hex patterns; "/item/12345" becomes "/item/:n".
                if (Regex.IsMatch(s, @"\A[0-9]+\z")) segs[i] = ":n";
                else if (Regex.IsMatch(s, @"\A[A-Fa-f0-9]{16,}\z")) segs[i] = ":h";
                else if (Regex.IsMatch(s, @"\A[A-Fa-f0-9-]{32,40}\z")) segs[i] = ":h";
                else if (s.Length > 64) segs[i] = ":long";
                else { Match m = Regex.Match(s, @"\A(.*?)[.-]([A-Fa-f0-9]{8,})(\.[A-Za-z0-9]{1,8})\z");
                    if (m.Success) segs[i] = m.Groups[1].Value + ".:h" + m.Groups[3].Value; }
            }
            // The empty first segment from the leading slash survives the split, so the joined
            // path still starts with '/'.
            return string.Join("/", segs);
        }

        // bytes<0 = no Content-Length: the request is counted but its size is unknown
        public void Record(string method, string path, string source, int status, long bytes) {
            string key = method + " " + path + " " + source;
            lock (gate) {
                Row row;
                if (!rows.TryGetValue(key, out row)) {
                    // Once 500 distinct rows exist, each new key folds into one "(other)" row per
                    // source. These rows can push the count past MaxRows, and dropped grows once
                    // per folded request, not once per distinct key.
                    if (rows.Count >= MaxRows) { dropped++; key = "* (other) " + source;
                        if (!rows.TryGetValue(key, out row)) { row = new Row { method = "*", path = "(other)", source = source }; rows[key] = row; } }
                    else { row = new Row { method = method, path = path, source = source }; rows[key] = row; }
                }
                row.requests++;
                if (bytes >= 0) row.bytes += bytes; else row.unknownBytes++;
                // TryGetValue leaves n at 0 for a status not seen before, so the first hit stores
                // 1.
                long n; row.statuses.TryGetValue(status, out n); row.statuses[status] = n + 1;
            }
        }

        public object Snapshot(IDictionary<string, object> launcher) {
            List<object> list;
            Dictionary<string, object> bySource;
            // Both views are built under the lock so row totals and per-source sums come from the
            // same moment.
            lock (gate) {
                list = rows.Values.OrderByDescending(r => r.bytes).ThenByDescending(r => r.requests)
                    .Select(r => (object)new Dictionary<string, object> {
                        { "method", r.method }, { "path", r.path }, { "source", r.source },
                        { "requests", r.requests }, { "bytes", r.bytes }, { "requestsWithoutLength", r.unknownBytes },
                        { "statuses", r.statuses.ToDictionary(s => s.Key.ToString(), s => (object)s.Value) } }).ToList();
                // Per-source totals add only known byte counts; requests without a length appear
                // only in the row field requestsWithoutLength.
                bySource = rows.Values.GroupBy(r => r.source).ToDictionary(g => g.Key, g => (object)new Dictionary<string, object> {
                    { "requests", g.Sum(r => r.requests) }, { "bytes", g.Sum(r => r.bytes) } });
                return new Dictionary<string, object> {
                    { "format", "zenvaren-network-report-v1" }, { "launcherVersion", LauncherInfo.Version },
                    { "startedUtc", started.ToString("o") }, { "writtenUtc", DateTime.UtcNow.ToString("o") },
                    { "note", "Local only, never uploaded. Browser rows use Content-Length (decoded size when the server compressed); launcher rows are wire bytes." },
                    { "bySource", bySource }, { "launcher", launcher ?? new Dictionary<string, object>() },
                    { "droppedDistinctRows", dropped }, { "rows", list }};
            }
        }

        public string Write(string directory, IDictionary<string, object> launcher) {
            Directory.CreateDirectory(directory);
            // The length limit is raised to 32 MB because the serializer's default limit is far
            // smaller than a full 500-row report can be.
            string json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Serialize(Snapshot(launcher));
            string name = "network-report-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ") + ".json";
            string file = Path.Combine(directory, name);
            File.WriteAllText(file, json, new UTF8Encoding(false));
            // The same JSON is also written to a fixed name, so the newest report can be found
            // without listing the folder.
            File.WriteAllText(Path.Combine(directory, "network-report-last.json"), json, new UTF8Encoding(false));
            // The "2*" pattern leaves the fixed-name copy out. Timestamped names sort by time
            // under ordinal order, so with 12 reports the two oldest are deleted.
            try { foreach (string f in Directory.GetFiles(directory, "network-report-2*.json").OrderByDescending(f => f, StringComparer.Ordinal).Skip(10)) File.Delete(f); }
            catch (IOException) { }
            return file;
        }
    }
}
