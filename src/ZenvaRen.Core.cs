/*
 * Turns a local safety policy and a server-published JSON feature configuration into an immutable
 * LauncherConfig, and supplies the helpers that the enabled features use. LocalPolicy is built
 * first and passed to LauncherConfig.Parse. Parse checks size, encoding, schema and every rule,
 * and on any error returns a fallback with all features off. The policy can only switch features
 * off, never on. Path patterns become PathRule objects that ExtraHeaders matches against request
 * paths. ContentKeys builds cache keys scoped to each user, and MemoryContentStore holds
 * StoredResponse entries under a shared lock, evicting the least recently used once it passes its
 * entry or byte cap.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections.Specialized;
using System.Configuration;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ZenvaRen
{
    // ----------------------------------------------------------------------
    // Server-controlled configuration, protocol version 1. Clients advertise
    // capabilities; unknown feature keys are ignored.
    // ----------------------------------------------------------------------
    public static class LauncherInfo
    {
        public const string Version = "0.3.3.3";

        public const string ConfigPath = "/.well-known/zenvaren-launcher-config-v1.json";
        public const int ConfigSchema = 1;
        /// <summary>
        /// Used twice in Parse: as the largest body accepted before decoding, and as the
        /// serializer's MaxJsonLength.
        /// </summary>
        public const int MaxConfigBytes = 65536;

        /// <summary>
        /// The full list of capabilities this client supports, in a fixed order. Callers read it
        /// through Capabilities or CapabilityHeader so that the array itself never changes.
        /// </summary>
        static readonly string[] capabilities = new string[]
        {
            "config-v1", "kill-switch-v1", "decode-br", "decode-gzip", "revalidate-v1",
            "verified-store-v1", "inject-headers-v1", "meter-v1", "prefetch-v1",
            "resource-paths-v1", "self-update-v1", "delta-v1"
        };

        /// <summary>
        /// Returns a clone, so a caller that changes the returned array leaves the shared list and
        /// the header untouched.
        /// </summary>
        public static string[] Capabilities { get { return (string[])capabilities.Clone(); } }
        /// <summary>
        /// Joins the names with commas and no spaces, for example "config-v1,kill-switch-v1,...".
        /// </summary>
        public static string CapabilityHeader() { return string.Join(",", capabilities); }
    }

    // ----------------------------------------------------------------------
    // Local policy, never controllable by the origin; the remote config can
    // only ever disable more. ZENVAREN_LAUNCHER_DISABLE is a comma list of
    // feature names (or "all"); ZENVAREN_LAUNCHER_SAFE_MODE forces every
    // feature off regardless of the server config.
    // ----------------------------------------------------------------------
    public sealed class LocalPolicy
    {
        /// <summary>
        /// Feature names are compared ignoring case, so "Prefetch" and "prefetch" disable the same
        /// feature.
        /// </summary>
        readonly HashSet<string> disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly bool SafeMode;

        /// <summary>
        /// Splits on commas, semicolons and spaces and drops empty entries and entries over 40
        /// characters. For example "prefetch; headers" disables both, and a null or empty string
        /// disables nothing.
        /// </summary>
        public LocalPolicy(bool safeMode, string disable)
        {
            SafeMode = safeMode;
            if (!string.IsNullOrEmpty(disable))
            {
                foreach (string raw in disable.Split(new char[] { ',', ';', ' ' }))
                {
                    string f = raw.Trim();
                    if (f.Length > 0 && f.Length <= 40) disabled.Add(f);
                }
            }
        }

        /// <summary>
        /// Safe mode or an "all" entry overrides everything, so any feature name, even an unknown
        /// one, then reports as disabled.
        /// </summary>
        public bool Disabled(string feature)
        {
            return SafeMode || disabled.Contains("all") || disabled.Contains(feature);
        }

        /// <summary>
        /// Accepts only "1", "true" or "yes", ignoring case; null, "0" and anything else count as
        /// false.
        /// </summary>
        static bool Truthy(string v)
        {
            return v != null && (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("yes", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Merges the environment variables with the application's appSettings. Either source can
        /// turn safe mode on, and their disable lists are combined.
        /// </summary>
        public static LocalPolicy Load()
        {
            bool safe = false;
            List<string> dis = new List<string>();
            try
            {
                // Each source has its own try block, so if reading one fails, the other is still
                // applied and the policy falls back to nothing disabled, not to an error.
                safe = safe || Truthy(Environment.GetEnvironmentVariable("ZENVAREN_LAUNCHER_SAFE_MODE"));
                string d = Environment.GetEnvironmentVariable("ZENVAREN_LAUNCHER_DISABLE");
                if (d != null) dis.Add(d);
            }
            catch { }
            try
            {
                NameValueCollection a = ConfigurationManager.AppSettings;
                safe = safe || Truthy(a["ZenvaRen.SafeMode"]);
                string d = a["ZenvaRen.Disable"];
                if (d != null) dis.Add(d);
            }
            catch { }
            // The two lists are joined with a comma so the constructor splits them as a single
            // list.
            return new LocalPolicy(safe, string.Join(",", dis.ToArray()));
        }

        /// <summary>
        /// The policy Parse uses when it is given null: safe mode off and nothing disabled.
        /// </summary>
        public static readonly LocalPolicy None = new LocalPolicy(false, null);
    }

    public sealed class PathRule
    {
        readonly Regex regex;
        public readonly string Pattern;

        PathRule(string pattern, Regex regex) { this.Pattern = pattern; this.regex = regex; }

        /// <summary>
        /// Returns null for anything that is not a valid pattern, and callers treat null as a
        /// configuration error rather than skipping the rule.
        /// </summary>
        public static PathRule Create(object raw)
        {
            string p = raw as string;
            // A pattern must be a non-empty string of at most 256 characters starting with '/'.
            if (p == null || p.Length == 0 || p.Length > 256 || p[0] != '/') return null;
            foreach (char c in p)
            {
                // Allows only printable ASCII from '!' to '~', without spaces, '?', '#' or '\'. A
                // query or fragment can therefore never be part of a pattern.
                if (c < '!' || c > '~' || c == '?' || c == '#' || c == '\\') return null;
            }
            // '*' is the only wildcard. More than four of them gives more than five segments and
            // is rejected.
            string[] segs = p.Split(new char[] { '*' });
            if (segs.Length > 5) return null;
            StringBuilder pattern = new StringBuilder("\\A");
            for (int i = 0; i < segs.Length; i++)
            {
                if (i > 0) pattern.Append(".*");
                pattern.Append(Regex.Escape(segs[i]));
            }
            pattern.Append("\\z");
            // The 25 ms match timeout bounds the cost of each match; when it is hit, Matches
            // returns the result the caller chose.
            return new PathRule(p, new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(25)));
        }

        /// <summary>
        /// A null path never matches. On a regex timeout the result is the caller's onTimeout
        /// value, so the caller decides whether to fail open or closed.
        /// </summary>
        public bool Matches(string path, bool onTimeout)
        {
            if (path == null) return false;
            try { return regex.IsMatch(path); }
            catch (RegexMatchTimeoutException) { return onTimeout; }
        }

        /// <summary>
        /// True when any rule matches. A null or empty list matches nothing.
        /// </summary>
        public static bool Any(List<PathRule> rules, string path, bool onTimeout)
        {
            if (rules == null) return false;
            foreach (PathRule r in rules)
            {
                if (r.Matches(path, onTimeout)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// One header-injection entry: a path pattern and the name/value pairs to add where it matches,
    /// in their order in the config.
    /// </summary>
    public sealed class HeaderRule
    {
        public readonly PathRule Match;
        public readonly List<KeyValuePair<string, string>> Headers;

        public HeaderRule(PathRule match, List<KeyValuePair<string, string>> headers)
        {
            this.Match = match;
            this.Headers = headers;
        }
    }

    // The origin contract, validated and immutable. A config that fails any
    // validation (size, json, schema, bad rule) collapses to a fallback object.
    public sealed class LauncherConfig
    {
        /// <summary>
        /// A shared all-off instance. Parse itself builds a fresh fallback through Fail so that
        /// each one carries its own Reason.
        /// </summary>
        public static readonly LauncherConfig Fallback = new LauncherConfig { IsFallback = true, Reason = "fallback" };

        public bool IsFallback { get; private set; }
        public string Reason { get; private set; }
        public string Revision { get; private set; }
        public int RefreshSeconds { get; private set; }

        public bool Brotli { get; private set; }
        public bool Delta { get; private set; }
        public bool Meter { get; private set; }

        public bool Revalidate { get; private set; }
        public List<PathRule> RevalidateAllow { get; private set; }
        public List<PathRule> RevalidateDeny { get; private set; }
        public int RevalidateMaxEntries { get; private set; }
        public int RevalidateMaxBody { get; private set; }

        public bool VerifiedStore { get; private set; }
        public List<PathRule> VerifiedAllow { get; private set; }
        public List<PathRule> VerifiedDeny { get; private set; }
        public long VerifiedMaxBytes { get; private set; }
        public int VerifiedMaxBody { get; private set; }
        public bool VerifiedServeImmutable { get; private set; }

        public bool InjectHeaders { get; private set; }
        public List<HeaderRule> HeaderRules { get; private set; }

        public bool Prefetch { get; private set; }
        public List<string> PrefetchPaths { get; private set; }
        public long PrefetchMaxBytes { get; private set; }
        public int PrefetchDelaySeconds { get; private set; }

        public bool ResourcePaths { get; private set; }
        public List<string> ExtraExtensions { get; private set; }
        public List<string> ExtraApiPrefixes { get; private set; }

        public bool SelfUpdate { get; private set; }

        // Response headers a header rule may never set.
        static readonly HashSet<string> ForbiddenHeaders = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "content-length", "content-type", "content-range", "content-encoding",
            "transfer-encoding", "connection", "keep-alive", "upgrade", "trailer", "te",
            "set-cookie", "set-cookie2", "location", "refresh", "accept-ranges", "etag",
            "last-modified", "date", "age", "vary", "cache-control", "expires", "pragma",
            "www-authenticate", "proxy-authenticate", "x-zenvaren-resource-sha256",
            "x-zenvaren-launcher-cache", "x-zenvaren-content-sha256"
        };

        /// <summary>
        /// Every list starts empty rather than null, so a fallback or a disabled feature can still
        /// be iterated safely.
        /// </summary>
        LauncherConfig()
        {
            RevalidateAllow = new List<PathRule>();
            RevalidateDeny = new List<PathRule>();
            VerifiedAllow = new List<PathRule>();
            VerifiedDeny = new List<PathRule>();
            HeaderRules = new List<HeaderRule>();
            PrefetchPaths = new List<string>();
            ExtraExtensions = new List<string>();
            ExtraApiPrefixes = new List<string>();
        }

        static LauncherConfig Fail(string reason)
        {
            return new LauncherConfig { IsFallback = true, Reason = reason };
        }

        /// <summary>
        /// A name must be 1 to 64 characters, start with a letter or digit, contain only letters,
        /// digits and hyphens, and not be on the forbidden list (compared ignoring case).
        /// </summary>
        public static bool AllowedHeaderName(string name)
        {
            return name != null && Regex.IsMatch(name, "\\A[A-Za-z0-9][A-Za-z0-9-]{0,63}\\z") && !ForbiddenHeaders.Contains(name);
        }

        /// <summary>
        /// A value may hold at most 1024 printable ASCII characters. Rejecting control characters
        /// keeps CR and LF out, and ExtraHeaders depends on that because it joins headers with
        /// "\r\n".
        /// </summary>
        public static bool AllowedHeaderValue(string value)
        {
            if (value == null || value.Length > 1024) return false;
            foreach (char c in value)
            {
                if (c < 0x20 || c > 0x7e) return false;
            }
            return true;
        }

        static Dictionary<string, object> Obj(object o)
        {
            return o as Dictionary<string, object>;
        }

        /// <summary>
        /// A missing key, a null dictionary or a JSON null all read as null.
        /// </summary>
        static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// Only a real JSON true counts. The string "true" or the number 1 reads as false.
        /// </summary>
        static bool Bool(Dictionary<string, object> d, string key)
        {
            object v = Get(d, key);
            return v is bool && (bool)v;
        }

        /// <summary>
        /// Reads an integer and clamps it to [min, max]. A missing value, a non-number or a
        /// fraction gives def instead. For example, maxEntries 10000 with max 4096 gives 4096,
        /// while 2.5 gives the default.
        /// </summary>
        static long Num(Dictionary<string, object> d, string key, long def, long min, long max)
        {
            object v = Get(d, key);
            long n;
            // JavaScriptSerializer yields int, long or decimal for JSON numbers, depending on size
            // and format.
            if (v is int) n = (int)v;
            else if (v is long) n = (long)v;
            else if (v is decimal)
            {
                decimal x = (decimal)v;
                // Rejects fractions such as 1.5, and also decimals out of long range, so the cast
                // to long below cannot overflow.
                if (x != decimal.Truncate(x)) return def;
                if (x < new decimal(long.MinValue) || x > new decimal(long.MaxValue)) return def;
                n = (long)x;
            }
            else return def;
            // The default is returned as it is, without clamping; only values that were actually
            // present are clamped.
            return Math.Max(min, Math.Min(max, n));
        }

        /// <summary>
        /// Returns null both when the key is missing or not an array and when the array has more
        /// than max items. Callers that need to tell these apart must check the raw value.
        /// </summary>
        static System.Collections.IList List(Dictionary<string, object> d, string key, int max)
        {
            System.Collections.IList l = Get(d, key) as System.Collections.IList;
            return l != null && l.Count <= max ? l : null;
        }

        /// <summary>
        /// A missing key gives an empty list with bad false, but a non-array, more than 64 entries
        /// or any invalid pattern sets bad, and Parse then rejects the whole config.
        /// </summary>
        static List<PathRule> Rules(Dictionary<string, object> d, string key, out bool bad)
        {
            bad = false;
            List<PathRule> rules = new List<PathRule>();
            object raw = Get(d, key);
            if (raw == null) return rules;
            System.Collections.IList l = raw as System.Collections.IList;
            if (l == null || l.Count > 64) { bad = true; return rules; }
            foreach (object o in l)
            {
                PathRule r = PathRule.Create(o);
                if (r == null) { bad = true; return rules; }
                rules.Add(r);
            }
            return rules;
        }

        // Returns the object only if the feature is known, supported, enabled
        // and not disabled locally; anything not understood is treated as OFF.
        static Dictionary<string, object> Feature(Dictionary<string, object> features, string name, int supported, LocalPolicy local)
        {
            // A feature counts as on only when it is an object with "enabled": true. A missing or
            // malformed entry simply leaves it off.
            Dictionary<string, object> f = Obj(Get(features, name));
            if (f == null || !Bool(f, "enabled")) return null;
            if (local.Disabled(name)) return null;
            // A missing "v" means version 1. Here every call passes supported 1, so "v": 2
            // switches the feature off instead of failing the config.
            long v = Num(f, "v", 1, 0, int.MaxValue);
            if (v < 1 || v > supported) return null;
            return f;
        }

        /// <summary>
        /// The checks run in order and the first failure returns a fallback whose Reason names the
        /// step. A fallback never carries partly parsed settings.
        /// </summary>
        public static LauncherConfig Parse(byte[] body, LocalPolicy local)
        {
            if (local == null) local = LocalPolicy.None;
            // Safe mode short-circuits before the body is even read.
            if (local.SafeMode) return Fail("local-safe-mode");
            if (body == null || body.Length == 0 || body.Length > LauncherInfo.MaxConfigBytes) return Fail("size");
            Dictionary<string, object> root;
            try
            {
                // The strict UTF-8 decoder throws on invalid byte sequences, and that is reported
                // as "json" like any other parse failure.
                string text = new UTF8Encoding(false, true).GetString(body);
                // A recursion limit of 8 caps nesting depth, which is enough for root, features, a
                // feature, rules and a rule's "set".
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = LauncherInfo.MaxConfigBytes, RecursionLimit = 8 };
                root = Obj(ser.DeserializeObject(text));
            }
            catch { return Fail("json"); }
            if (root == null) return Fail("json");
            // A missing or non-numeric schema reads as 0 and fails; only exactly 1 is accepted.
            if (Num(root, "schema", 0, 0, int.MaxValue) != LauncherInfo.ConfigSchema) return Fail("schema");
            LauncherConfig c = new LauncherConfig();
            string rev = Get(root, "revision") as string;
            // The revision is optional, but when present it must be 1 to 128 characters of
            // letters, digits and "_.:-".
            if (rev != null && !Regex.IsMatch(rev, "\\A[A-Za-z0-9_.:-]{1,128}\\z")) return Fail("revision");
            c.Revision = rev;
            // killAll is checked after schema and revision, so a well-formed config can switch
            // everything off.
            if (Bool(root, "killAll")) return Fail("kill-all");
            c.RefreshSeconds = (int)Num(root, "refreshSeconds", 0, 0, 86400);
            // 0 keeps its value (refreshing is left to the caller), and any value from 1 to 299 is
            // raised to 300. So 60 becomes 300 and 90000 has already been clamped to 86400.
            if (c.RefreshSeconds != 0 && c.RefreshSeconds < 300) c.RefreshSeconds = 300;

            // If "features" is missing or not an object, every Feature call below returns null and
            // the result is an all-off config with Reason "server-all-off".
            Dictionary<string, object> features = Obj(Get(root, "features"));

            Dictionary<string, object> f = Feature(features, "compression", 1, local);
            // The compression feature being enabled does not enable anything on its own; only
            // "brotli": true sets Brotli.
            if (f != null) c.Brotli = Bool(f, "brotli");
            f = Feature(features, "delta", 1, local);
            if (f != null) c.Delta = true;
            f = Feature(features, "meter", 1, local);
            if (f != null) c.Meter = true;

            f = Feature(features, "revalidate", 1, local);
            if (f != null)
            {
                bool bad;
                // Allow and deny lists are checked before the limits. One bad pattern fails the
                // whole config, not just this feature.
                c.RevalidateAllow = Rules(f, "allow", out bad); if (bad) return Fail("revalidate.allow");
                c.RevalidateDeny = Rules(f, "deny", out bad); if (bad) return Fail("revalidate.deny");
                c.RevalidateMaxEntries = (int)Num(f, "maxEntries", 256, 1, 4096);
                c.RevalidateMaxBody = (int)Num(f, "maxBodyBytes", 1048576, 1024, 4194304);
                // The feature counts as on only with at least one allow rule; deny rules alone
                // change nothing.
                c.Revalidate = c.RevalidateAllow.Count > 0;
            }

            f = Feature(features, "verifiedStore", 1, local);
            if (f != null)
            {
                bool bad;
                c.VerifiedAllow = Rules(f, "allow", out bad); if (bad) return Fail("verifiedStore.allow");
                c.VerifiedDeny = Rules(f, "deny", out bad); if (bad) return Fail("verifiedStore.deny");
                // The byte cap defaults to 256 MiB and is clamped to between 1 MiB and 2 GiB, so a
                // long is needed here.
                c.VerifiedMaxBytes = Num(f, "maxBytes", 268435456, 1048576, 2147483648L);
                c.VerifiedMaxBody = (int)Num(f, "maxBodyBytes", 4194304, 1024, 16777216);
                c.VerifiedServeImmutable = Bool(f, "serveImmutable");
                c.VerifiedStore = c.VerifiedAllow.Count > 0;
            }

            f = Feature(features, "headers", 1, local);
            if (f != null)
            {
                // Unlike the path lists, "rules" is required once the feature is enabled. A
                // missing list or one with more than 32 entries fails.
                System.Collections.IList rs = List(f, "rules", 32);
                if (rs == null) return Fail("headers.rules");
                foreach (object o in rs)
                {
                    Dictionary<string, object> row = Obj(o);
                    if (row == null) return Fail("headers.rule");
                    PathRule m = PathRule.Create(Get(row, "match"));
                    Dictionary<string, object> set = Obj(Get(row, "set"));
                    // Each rule needs a valid match pattern and between 1 and 16 headers to set.
                    if (m == null || set == null || set.Count == 0 || set.Count > 16) return Fail("headers.rule");
                    List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
                    foreach (KeyValuePair<string, object> kv in set)
                    {
                        string v = kv.Value as string;
                        // A value that is not a string (a number, for example) reads as null and
                        // fails AllowedHeaderValue, so it rejects the config.
                        if (!AllowedHeaderName(kv.Key) || !AllowedHeaderValue(v)) return Fail("headers.value");
                        pairs.Add(new KeyValuePair<string, string>(kv.Key, v));
                    }
                    c.HeaderRules.Add(new HeaderRule(m, pairs));
                }
                c.InjectHeaders = c.HeaderRules.Count > 0;
            }

            f = Feature(features, "prefetch", 1, local);
            if (f != null)
            {
                // Up to 5000 paths, each of which must pass ResourceCache.AllowedPathShape. A
                // single bad entry fails the whole config.
                System.Collections.IList ps = List(f, "paths", 5000);
                if (ps == null) return Fail("prefetch.paths");
                foreach (object o in ps)
                {
                    string p = o as string;
                    if (p == null || !ResourceCache.AllowedPathShape(p)) return Fail("prefetch.path");
                    c.PrefetchPaths.Add(p);
                }
                // A maxBytes of 0 is allowed and, together with the check below, switches prefetch
                // off even when paths are listed.
                c.PrefetchMaxBytes = Num(f, "maxBytes", 268435456, 0, 8589934592L);
                c.PrefetchDelaySeconds = (int)Num(f, "delaySeconds", 30, 0, 3600);
                c.Prefetch = c.PrefetchPaths.Count > 0 && c.PrefetchMaxBytes > 0;
            }

            f = Feature(features, "resourcePaths", 1, local);
            if (f != null)
            {
                System.Collections.IList exts = List(f, "extensions", 32);
                System.Collections.IList pre = List(f, "apiPrefixes", 32);
                // A present but invalid list (not an array, or more than 32 items) fails; a
                // missing list is just empty.
                if (Get(f, "extensions") != null && exts == null) return Fail("resourcePaths.extensions");
                if (Get(f, "apiPrefixes") != null && pre == null) return Fail("resourcePaths.apiPrefixes");
                if (exts != null)
                {
                    foreach (object o in exts)
                    {
                        string e = o as string;
                        // Extensions are 1 to 8 lowercase letters or digits, with no dot: "png" is
                        // accepted, ".png" and "PNG" are not.
                        if (e == null || !Regex.IsMatch(e, "\\A[a-z0-9]{1,8}\\z")) return Fail("resourcePaths.extension");
                        c.ExtraExtensions.Add(e);
                    }
                }
                if (pre != null)
                {
                    foreach (object o in pre)
                    {
                        string e = o as string;
                        // A prefix must start with "/api/", have one or more segments of letters,
                        // digits, '_' or '-', end with '/', and be at most 128 characters. For
                        // example "/api/v2/" passes and "/api/v2" does not.
                        if (e == null || !Regex.IsMatch(e, "\\A/api/[A-Za-z0-9_-]+(?:/[A-Za-z0-9_-]+)*/\\z") || e.Length > 128) return Fail("resourcePaths.apiPrefix");
                        c.ExtraApiPrefixes.Add(e);
                    }
                }
                c.ResourcePaths = c.ExtraExtensions.Count > 0 || c.ExtraApiPrefixes.Count > 0;
            }

            f = Feature(features, "selfUpdate", 1, local);
            if (f != null) c.SelfUpdate = true;

            // Reason tells a config that parsed successfully with nothing on ("server-all-off")
            // apart from one with features active ("server").
            c.Reason = c.AnyEnabled ? "server" : "server-all-off";
            return c;
        }

        /// <summary>
        /// Computed from the final flags, so a feature whose lists came out empty does not count.
        /// </summary>
        public bool AnyEnabled
        {
            get { return Brotli || Delta || Meter || Revalidate || VerifiedStore || InjectHeaders || Prefetch || ResourcePaths || SelfUpdate; }
        }

        // Response headers to add for `path`; existing names (any case) are
        // never overridden.
        public string ExtraHeaders(string path, string existing)
        {
            // Returns an empty string, never null, when injection is off or the path is null.
            if (!InjectHeaders || path == null) return "";
            HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (existing != null)
            {
                // Collects the names already present in a CRLF-separated header block. Lines with
                // no colon, or starting with one, are ignored.
                foreach (string line in existing.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int t = line.IndexOf(':');
                    if (t > 0) have.Add(line.Substring(0, t).Trim());
                }
            }
            StringBuilder sb = new StringBuilder();
            foreach (HeaderRule rule in HeaderRules)
            {
                // Timeouts count as no match here, so a slow pattern adds no headers.
                if (!rule.Match.Matches(path, false)) continue;
                foreach (KeyValuePair<string, string> kv in rule.Headers)
                {
                    // The first rule to supply a name wins: a later rule's duplicate, or a name
                    // already in existing, is skipped. Each header that is added ends with "\r\n".
                    if (have.Contains(kv.Key)) continue;
                    have.Add(kv.Key);
                    sb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// For example "revision abc: headers,prefetch", "revision -: all off", or "fallback
        /// (schema)".
        /// </summary>
        public string Summary()
        {
            if (IsFallback) return "fallback (" + Reason + ")";
            List<string> on = new List<string>();
            if (Brotli) on.Add("compression");
            if (Delta) on.Add("delta");
            if (Meter) on.Add("meter");
            if (Revalidate) on.Add("revalidate");
            if (VerifiedStore) on.Add("verifiedStore");
            if (InjectHeaders) on.Add("headers");
            if (Prefetch) on.Add("prefetch");
            if (ResourcePaths) on.Add("resourcePaths");
            if (SelfUpdate) on.Add("selfUpdate");
            return "revision " + (Revision ?? "-") + ": " + (on.Count == 0 ? "all off" : string.Join(",", on.ToArray()));
        }
    }

    // A header set that may carry the same name more than once; Get returns
    // the first value for a name (any case), All returns every value.
    public sealed class HeaderList : List<KeyValuePair<string, string>>
    {
        public HeaderList() { }
        /// <summary>
        /// Entries with a null name are dropped and null values become "", so headers copied this
        /// way always report Has as true.
        /// </summary>
        public HeaderList(IEnumerable<KeyValuePair<string, string>> items)
        {
            if (items != null)
            {
                foreach (KeyValuePair<string, string> kv in items)
                {
                    if (kv.Key != null) Add(kv.Key, kv.Value ?? "");
                }
            }
        }
        public void Add(string name, string value) { base.Add(new KeyValuePair<string, string>(name, value)); }
        /// <summary>
        /// Returns the first matching value in insertion order, comparing names ignoring case. Use
        /// All for repeated headers.
        /// </summary>
        public string Get(string name)
        {
            foreach (KeyValuePair<string, string> kv in this)
            {
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            }
            return null;
        }
        public bool Has(string name) { return Get(name) != null; }
        public IEnumerable<string> All(string name)
        {
            foreach (KeyValuePair<string, string> kv in this)
            {
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) yield return kv.Value;
            }
        }
    }

    // ----------------------------------------------------------------------
    // Local content store: cache keys scoped per user, stored responses and
    // a byte-capped in-memory store.
    // ----------------------------------------------------------------------
    public static class ContentKeys
    {
        /// <summary>
        /// Gives 64 lowercase hex characters with no separators.
        /// </summary>
        public static string Sha256Hex(byte[] data)
        {
            using (SHA256 h = SHA256.Create()) { return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
        }

        public static string Sha256Hex(string text)
        {
            // Text is hashed as UTF-8, and null is hashed as if it were the empty string.
            return Sha256Hex(Encoding.UTF8.GetBytes(text ?? ""));
        }

        // Origin scope: hash of the cookies AND the authorization value, so
        // two logged-in users (or a guest and a user) in the same launcher
        // never share scoped bytes.
        public static string Scope(IEnumerable<KeyValuePair<string, string>> cookies, string authorization)
        {
            // Pairs are sorted in ordinal order before hashing, so "b=2; a=1" and "a=1; b=2" give
            // the same scope. The "\n" keeps the cookie part apart from the authorization value.
            List<string> items = new List<string>();
            if (cookies != null) foreach (KeyValuePair<string, string> kv in cookies) items.Add(kv.Key + "=" + kv.Value);
            items.Sort(StringComparer.Ordinal);
            return ContentKeys.Sha256Hex(string.Join("; ", items.ToArray()) + "\n" + (authorization ?? ""));
        }

        /// <summary>
        /// Splits on ';' and trims each part. "a=b=c" yields key "a" with value "b=c", a bare
        /// "flag" yields "flag" with an empty value, and a null or empty header yields no pairs.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ParseCookieHeader(string header)
        {
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(header)) return pairs;
            foreach (string part in header.Split(';'))
            {
                string t = part.Trim();
                if (t.Length == 0) continue;
                int eq = t.IndexOf('=');
                if (eq < 0) pairs.Add(new KeyValuePair<string, string>(t, ""));
                else pairs.Add(new KeyValuePair<string, string>(t.Substring(0, eq), t.Substring(eq + 1)));
            }
            return pairs;
        }

        /// <summary>
        /// Joins the URL and scope with "\n", so the same URL under two scopes gives two separate
        /// keys.
        /// </summary>
        public static string Key(string url, string scope) { return url + "\n" + scope; }
    }

    /// <summary>
    /// A stored response body together with its metadata; MemoryContentStore relies on Key, Body
    /// and Used.
    /// </summary>
    public sealed class StoredResponse
    {
        public string Key;
        public string Url;
        public string Kind;
        public string ETag;
        public string Sha256;
        public bool Immutable;
        public byte[] Body;
        public HeaderList Headers = new HeaderList();
        public DateTime Used;
    }

    /// <summary>
    /// A store of response copies under cache keys: MemoryContentStore in memory, VerifiedDiskStore
    /// on disk.
    /// </summary>
    public interface ILocalContentSource
    {
        StoredResponse Find(string key);
        void Offer(StoredResponse r);
        void Remove(string key);
    }

    // LRU by entry count and by bytes.
    public sealed class MemoryContentStore : ILocalContentSource
    {
        /// <summary>
        /// Every access goes through gate, and bytes always equals the total body length of the
        /// entries in items.
        /// </summary>
        readonly Dictionary<string, StoredResponse> items = new Dictionary<string, StoredResponse>(StringComparer.Ordinal);
        readonly object gate = new object();
        public int MaxEntries = 256;
        public long MaxBytes = 64L * 1024 * 1024;
        long bytes;

        public int Count { get { lock (gate) return items.Count; } }
        public long Bytes { get { lock (gate) return bytes; } }

        /// <summary>
        /// A hit refreshes Used, so reading an entry protects it from eviction; a miss returns
        /// null.
        /// </summary>
        public StoredResponse Find(string key)
        {
            lock (gate)
            {
                StoredResponse r;
                if (!items.TryGetValue(key, out r)) return null;
                r.Used = DateTime.UtcNow;
                return r;
            }
        }

        /// <summary>
        /// Entries with no key or no body are ignored. An entry under the same key is replaced, and
        /// its bytes are subtracted before the new ones are added.
        /// </summary>
        public void Offer(StoredResponse r)
        {
            if (r == null || r.Body == null || r.Key == null) return;
            lock (gate)
            {
                // Remove takes the same lock again; C# locks are reentrant, so this does not
                // deadlock.
                Remove(r.Key);
                r.Used = DateTime.UtcNow;
                items[r.Key] = r;
                bytes += r.Body.Length;
                // Evicts until both caps hold. A body larger than MaxBytes on its own evicts
                // everything, including itself, which leaves the store empty with bytes at 0.
                while (items.Count > MaxEntries || bytes > MaxBytes)
                {
                    // The entry with the oldest Used time goes first, whether it was last offered
                    // or last found.
                    StoredResponse oldest = items.Values.OrderBy(x => x.Used).First();
                    Remove(oldest.Key);
                }
            }
        }

        /// <summary>
        /// Removing a missing key does nothing.
        /// </summary>
        public void Remove(string key)
        {
            lock (gate)
            {
                StoredResponse r;
                if (items.TryGetValue(key, out r))
                {
                    items.Remove(key);
                    bytes -= r.Body.Length;
                }
            }
        }

        /// <summary>
        /// Drops every entry and resets the byte total, so both caps start from zero again.
        /// </summary>
        public void Clear()
        {
            lock (gate) { items.Clear(); bytes = 0; }
        }
    }
}
