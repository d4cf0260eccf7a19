/*
 * Decides whether a same-origin GET may be answered from the launcher's local cache, and prepares
 * the headers on both sides of the conditional fetch. Eligible gates the page's request and yields
 * its path. UpstreamHeaders strips the page's headers and adds the stored ETag as If-None-Match.
 * ConditionalProxy.FetchAsync sends the request and reduces the reply to "200", "304" or a named
 * fallback. LearnKind classifies a 200 reply as "verified", "revalidate" or not storable.
 * StoredHeaders and ServeHeaders filter the kept headers and build the header block served back,
 * which always carries MarkerHeader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZenvaRen
{
    public static class ConditionalRules
    {
        /// <summary>
        /// Appended to every served reply by ServeHeaders and also listed in DropOnServe, so a copy
        /// that stored this header is served with only the new marker value.
        /// </summary>
        public const string MarkerHeader = "X-ZenvaRen-Launcher-Cache";
        /// <summary>
        /// Stripped from the page's headers before forwarding. Validators and Range are dropped so
        /// the only If-None-Match sent is the one UpstreamHeaders adds from the stored copy.
        /// FetchAsync sets Cookie and Accept-Encoding itself, so dropping them here avoids
        /// duplicates.
        /// </summary>
        static readonly HashSet<string> HopByHop = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "connection","keep-alive","proxy-connection","transfer-encoding","te","trailer","upgrade",
            "host","content-length","accept-encoding","cookie","authorization","if-none-match",
            "if-modified-since","if-match","if-unmodified-since","if-range","range","cache-control","pragma","origin"
        };
        /// <summary>
        /// Headers neither kept nor served. ServeHeaders writes its own Content-Length and
        /// Cache-Control. Cookies, ranges, encoding and freshness headers from the original reply
        /// would misdescribe a locally served body.
        /// </summary>
        static readonly HashSet<string> DropOnServe = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "connection","keep-alive","transfer-encoding","trailer","upgrade","content-length","content-encoding",
            "content-range","accept-ranges","set-cookie","set-cookie2","cache-control","pragma","expires","age","date",
            "vary","alt-svc","strict-transport-security",MarkerHeader
        };

        /// <summary>
        /// Joins every Cache-Control value into one lowercase list, e.g. "Public" and "max-age=60,
        /// Immutable" become "public,max-age=60, immutable". Has therefore needs lowercase tokens.
        /// </summary>
        static string Directives(HeaderList h)
        {
            return string.Join(",", h.All("Cache-Control").ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Compares directive names only: the text after '=' is cut off, so "max-age=60" matches
        /// the token "max-age". Surrounding spaces are trimmed from each piece.
        /// </summary>
        static bool Has(string directives, string token)
        {
            foreach (string raw in directives.Split(','))
            {
                string t = raw.Trim();
                int eq = t.IndexOf('=');
                if (eq >= 0) t = t.Substring(0, eq).Trim();
                if (t == token) return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts only a whole strong ETag of the form quote, "sha256-", 64 lowercase hex digits,
        /// quote. \A and \z anchor the entire string, and uppercase hex fails. On success, sha
        /// holds just the 64 digits, without quotes or prefix.
        /// </summary>
        public static bool IsSha256ETag(string etag, out string sha)
        {
            sha = null;
            if (etag == null) return false;
            Match m = Regex.Match(etag, @"\A""sha256-([a-f0-9]{64})""\z");
            if (!m.Success) return false;
            sha = m.Groups[1].Value;
            return true;
        }

        public static bool Eligible(string origin, string method, string url, HeaderList request,
            List<PathRule> allow, List<PathRule> deny, out string path)
        {
            path = null;
            if (method != "GET") return false;
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.GetLeftPart(UriPartial.Authority) != origin) return false;
            if (u.UserInfo.Length != 0 || u.Fragment.Length != 0) return false;
            // AbsolutePath excludes the query string, so the path rules never see query
            // parameters.
            path = u.AbsolutePath;
            if (path.StartsWith("/__launcher/", StringComparison.Ordinal) ||
                path.StartsWith("/.well-known/", StringComparison.Ordinal)) return false;
            if (request != null)
            {
                if (request.Has("Range") || request.Has("If-None-Match") || request.Has("If-Modified-Since") ||
                    request.Has("If-Match") || request.Has("If-Range") || request.Has("If-Unmodified-Since"))
                    return false;
                if (request.Has("Upgrade")) return false;
                if (request.Has("Authorization") || request.Has("Proxy-Authorization")) return false;
            }
            if (PathRule.Any(deny, path, true)) return false;
            return PathRule.Any(allow, path, false);
        }

        /// <summary>
        /// Returns "verified", "revalidate" or null. Example: status 200, "Cache-Control: public,
        /// immutable" and ETag "sha256-" plus 64 hex digits in quotes give "verified" with sha set.
        /// "private, no-cache" with any strong ETag gives "revalidate". "public" with a non-sha
        /// ETag gives null.
        /// </summary>
        public static string LearnKind(int status, HeaderList response, out string sha)
        {
            sha = null;
            if (status != 200 || response == null) return null;
            if (response.Has("Set-Cookie") || response.Has("Set-Cookie2") || response.Has("Content-Range")) return null;
            // Vary is tolerated only when every listed name is blank or Accept-Encoding; any other
            // name makes the reply unstorable.
            foreach (string vary in response.All("Vary"))
                foreach (string v in vary.Split(','))
                    if (v.Trim().Length != 0 && !v.Trim().Equals("Accept-Encoding", StringComparison.OrdinalIgnoreCase))
                        return null;
            string etag = response.Get("ETag");
            if (etag == null || etag.StartsWith("W/", StringComparison.Ordinal) || etag.Length > 200) return null;
            // Allows 1 to 190 visible ASCII characters between the quotes, except space and the
            // double quote itself. The length check above rejects oversize values before the regex
            // runs.
            if (!Regex.IsMatch(etag, @"\A""[\x21\x23-\x7e]{1,190}""\z")) return null;
            string directives = Directives(response);
            // no-store wins over every other directive.
            if (Has(directives, "no-store")) return null;
            // A reply carrying both public and private is never "verified"; it can still be
            // "revalidate" if no-cache is present.
            if (Has(directives, "public") && !Has(directives, "private"))
            {
                string s;
                if (IsSha256ETag(etag, out s)) { sha = s; return "verified"; }
            }
            if (Has(directives, "private") && Has(directives, "no-cache")) return "revalidate";
            return null;
        }

        public static bool IsImmutable(HeaderList response)
        {
            return Has(Directives(response), "immutable");
        }

        /// <summary>
        /// Pseudo-headers starting with ':' and Sec-WebSocket* are skipped along with HopByHop.
        /// With a null page, the result holds only the stored validator, or nothing at all.
        /// </summary>
        public static HeaderList UpstreamHeaders(HeaderList page, StoredResponse stored)
        {
            HeaderList upstream = new HeaderList();
            if (page != null)
                foreach (KeyValuePair<string, string> kv in page)
                {
                    if (HopByHop.Contains(kv.Key) || kv.Key.StartsWith(":", StringComparison.Ordinal)) continue;
                    if (kv.Key.StartsWith("Sec-WebSocket", StringComparison.OrdinalIgnoreCase)) continue;
                    upstream.Add(kv.Key, kv.Value);
                }
            // The stored ETag lets the server answer 304 instead of resending the body.
            if (stored != null && stored.ETag != null) upstream.Add("If-None-Match", stored.ETag);
            return upstream;
        }

        public static HeaderList StoredHeaders(HeaderList response)
        {
            HeaderList kept = new HeaderList();
            if (response != null)
                foreach (KeyValuePair<string, string> kv in response)
                {
                    if (DropOnServe.Contains(kv.Key) || kv.Key.StartsWith(":", StringComparison.Ordinal)) continue;
                    kept.Add(kv.Key, kv.Value);
                }
            return kept;
        }

        /// <summary>
        /// Builds a CRLF-terminated header block. Example: stored Content-Type text/css, length
        /// 1234 and marker m give "Content-Type: text/css", "Content-Length: 1234", "Cache-Control:
        /// no-store" and the marker line set to m.
        /// </summary>
        public static string ServeHeaders(HeaderList stored, long length, string marker)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, string> kv in StoredHeaders(stored))
            {
                // A null name or value, or one containing CR, LF or NUL, is skipped whole, so no
                // stored header can add extra header lines.
                if (!Safe(kv.Key) || !Safe(kv.Value)) continue;
                b.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
            }
            b.Append("Content-Length: ").Append(length).Append("\r\n");
            b.Append("Cache-Control: no-store\r\n");
            b.Append(MarkerHeader).Append(": ").Append(marker).Append("\r\n");
            return b.ToString();
        }

        static bool Safe(string s)
        {
            if (s == null) return false;
            foreach (char c in s) if (c == '\r' || c == '\n' || c == '\0') return false;
            return true;
        }
    }

    public sealed class ProxyResult
    {
        /// <summary>
        /// Fallback holds the reason only when Outcome is "fallback"; Status then stays 0 and Body
        /// null.
        /// </summary>
        public string Outcome;   // "200" | "304" | "fallback"
        public int Status;
        public HeaderList Headers = new HeaderList();
        public byte[] Body;
        public long WireBytes;
        public string Fallback;

        public static ProxyResult Fail(string why)
        {
            return new ProxyResult { Outcome = "fallback", Fallback = why };
        }
    }

    public sealed class ConditionalProxy : IDisposable
    {
        readonly HttpClient client;

        /// <summary>
        /// No redirects, so a 3xx reply ends as fallback "status-3xx". No cookie handling, so only
        /// the explicit cookieHeader is sent. No automatic decompression, so WireDecoding receives
        /// the encoded bytes and the Content-Length check compares like with like.
        /// </summary>
        public ConditionalProxy() : this(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false,
            AutomaticDecompression = DecompressionMethods.None,
        }) { }

        public ConditionalProxy(HttpMessageHandler handler)
        {
            client = new HttpClient(handler);
            // A timeout surfaces as TaskCanceledException, which FetchAsync reports as "timeout".
            client.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Reads headers before the body, so a Set-Cookie reply falls back even on 304, and a 304
        /// never reads a body. Response and content headers are merged into one list. A page-sent
        /// launcher header is kept in place of launcherToken.
        /// </summary>
        public async System.Threading.Tasks.Task<ProxyResult> FetchAsync(string url, HeaderList upstream,
            string cookieHeader, string launcherToken, int maxBody, System.Threading.CancellationToken token)
        {
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                foreach (KeyValuePair<string, string> kv in upstream)
                    req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                if (!string.IsNullOrEmpty(cookieHeader)) req.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                if (launcherToken != null && !upstream.Has("X-ZenvaRen-Launcher"))
                    req.Headers.TryAddWithoutValidation("X-ZenvaRen-Launcher", launcherToken);
                req.Headers.TryAddWithoutValidation("Accept-Encoding", "br, gzip");
                HttpResponseMessage sent;
                try
                {
                    sent = await client.SendAsync(req,
                        HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                }
                catch (HttpRequestException) { return ProxyResult.Fail("network"); }
                catch (TaskCanceledException) { return ProxyResult.Fail("timeout"); }
                using (HttpResponseMessage resp = sent)
                {
                    HeaderList headers = new HeaderList();
                    foreach (KeyValuePair<string, System.Collections.Generic.IEnumerable<string>> kv in resp.Headers)
                        foreach (string v in kv.Value) headers.Add(kv.Key, v);
                    if (resp.Content != null)
                        foreach (KeyValuePair<string, System.Collections.Generic.IEnumerable<string>> kv in resp.Content.Headers)
                            foreach (string v in kv.Value) headers.Add(kv.Key, v);
                    // The Set-Cookie check runs before the status checks, so no reply that sets a
                    // cookie is ever returned as "200" or "304".
                    int code = (int)resp.StatusCode;
                    if (headers.Has("Set-Cookie") || headers.Has("Set-Cookie2")) return ProxyResult.Fail("set-cookie");
                    if (code == 304) return new ProxyResult { Outcome = "304", Status = 304, Headers = headers };
                    if (code != 200) return ProxyResult.Fail("status-" + code);
                    DecodedBody body;
                    try
                    {
                        body = await WireDecoding.ReadAllAsync(resp, maxBody, token).ConfigureAwait(false);
                    }
                    catch (InvalidDataException) { return ProxyResult.Fail("decode"); }
                    catch (IOException) { return ProxyResult.Fail("network"); }
                    catch (TaskCanceledException) { return ProxyResult.Fail("timeout"); }
                    catch (OperationCanceledException) { return ProxyResult.Fail("timeout"); }
                    long? expected = resp.Content.Headers.ContentLength;
                    // Catches short bodies: a declared Content-Length of 5000 with 4800 bytes
                    // received gives "truncated".
                    if (expected != null && expected.Value != body.WireBytes) return ProxyResult.Fail("truncated");
                    return new ProxyResult { Outcome = "200", Status = 200, Headers = headers,
                        Body = body.Body, WireBytes = body.WireBytes };
                }
            }
        }

        public void Dispose()
        {
            // The HttpClient was built over the handler, so disposing it also disposes the
            // handler.
            client.Dispose();
        }
    }
}
