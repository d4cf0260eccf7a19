/*
 * Stand-in for the WebView2 browser runtime (the Microsoft.Web.WebView2 package), which needs
 * Windows and Edge. It keeps the real package's namespaces, type names and signatures for the
 * members the launcher calls, and does a plain browser's work for real: Navigate requests the
 * document over HTTP(S), takes each 3xx with a Location as a new navigation step, then loads the
 * frames, scripts, images and stylesheets the page names (no JavaScript runs). Every request
 * passes WebResourceRequested where a filter matches, then the network unless a handler answered
 * it, then WebResourceResponseReceived. Cookies are kept in memory. Events come on the thread that
 * called Navigate, the UI thread. The control paints the address, the page title and one line per
 * request of the current page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebResourceContext {
        All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack,
        EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other
    }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment {
        /// <summary>
        /// userDataFolder/EBWebView/lockfile, held open until the control using this environment is
        /// disposed, as the real browser holds it.
        /// </summary>
        internal FileStream Lock;

        /// <summary>
        /// Only the data folder and its lockfile are made here; browserExecutableFolder and options
        /// are ignored and no browser process starts. A null userDataFolder gives a folder under
        /// the temp path in this stub, where the real runtime puts its default folder beside the
        /// executable.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) {
            string folder = Path.Combine(userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2"), "EBWebView");
            Directory.CreateDirectory(folder);
            FileStream lockFile = new FileStream(Path.Combine(folder, "lockfile"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return Task.FromResult(new CoreWebView2Environment { Lock = lockFile });
        }

        /// <summary>
        /// Headers is a block of "Name: value" lines separated by CRLF.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers) {
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, HeaderBlock = Headers ?? "" };
        }
    }

    public class CoreWebView2HttpRequestHeaders : IEnumerable<KeyValuePair<string, string>> {
        internal readonly List<KeyValuePair<string, string>> List = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// The first value under the name, compared ignoring case, or null.
        /// </summary>
        public string GetHeader(string name) {
            foreach (KeyValuePair<string, string> h in List) if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)) return h.Value;
            return null;
        }
        public bool Contains(string name) { return GetHeader(name) != null; }
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() { return List.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class CoreWebView2HttpResponseHeaders : IEnumerable<KeyValuePair<string, string>> {
        internal readonly List<KeyValuePair<string, string>> List = new List<KeyValuePair<string, string>>();
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() { return List.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class CoreWebView2WebResourceRequest {
        internal CoreWebView2WebResourceRequest() { }
        public string Uri { get; set; }
        public string Method { get; set; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    /// <summary>
    /// A response the host hands to the browser in place of the network's.
    /// </summary>
    public class CoreWebView2WebResourceResponse {
        internal CoreWebView2WebResourceResponse() { }
        internal Stream Content;
        internal int StatusCode;
        internal string ReasonPhrase;
        internal string HeaderBlock;
    }

    public class CoreWebView2WebResourceResponseView {
        internal CoreWebView2WebResourceResponseView() { }
        internal byte[] Body;
        public int StatusCode { get; internal set; }
        internal string ReasonPhrase;
        public CoreWebView2HttpResponseHeaders Headers { get; } = new CoreWebView2HttpResponseHeaders();
        public Task<Stream> GetContentAsync() { return Task.FromResult<Stream>(Body == null ? null : new MemoryStream(Body, false)); }
    }

    public class CoreWebView2Deferral {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();
        internal CoreWebView2Deferral() { }
        public void Complete() { Done.TrySetResult(true); }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        /// <summary>
        /// Completed at once unless a handler takes a deferral; the browser waits for it.
        /// </summary>
        internal Task Deferred = Task.FromResult(true);
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context) { Request = request; ResourceContext = context; }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceContext ResourceContext { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2Deferral GetDeferral() {
            CoreWebView2Deferral deferral = new CoreWebView2Deferral();
            Deferred = deferral.Done.Task;
            return deferral;
        }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs {
        internal CoreWebView2WebResourceResponseReceivedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceResponseView response) { Request = request; Response = response; }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponseView Response { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        internal CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2Cookie {
        internal CoreWebView2Cookie() { }
        public string Name { get; internal set; }
        public string Value { get; set; }
        internal string Domain;
        internal string Path;
        public bool IsSecure { get; set; }
        public bool IsHttpOnly { get; set; }
    }

    /// <summary>
    /// Cookies in memory: a cookie goes to its host and the host's subdomains, under its path, and
    /// over https only when it is secure.
    /// </summary>
    public class CoreWebView2CookieManager {
        readonly List<CoreWebView2Cookie> cookies = new List<CoreWebView2Cookie>();
        internal CoreWebView2CookieManager() { }

        public CoreWebView2Cookie CreateCookie(string name, string value, string Domain, string Path) {
            return new CoreWebView2Cookie { Name = name, Value = value, Domain = Domain.TrimStart('.').ToLowerInvariant(), Path = string.IsNullOrEmpty(Path) ? "/" : Path };
        }

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie) {
            lock (cookies) {
                cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
                cookies.Add(cookie);
            }
        }

        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) { return Task.FromResult(For(new Uri(uri))); }

        /// <summary>
        /// Every cookie here also goes to the subdomains of its host. A real browser sends a cookie
        /// set without a Domain attribute back to that exact host only.
        /// </summary>
        internal List<CoreWebView2Cookie> For(Uri u) {
            string host = u.Host.ToLowerInvariant();
            lock (cookies) return cookies.Where(c => (host == c.Domain || host.EndsWith("." + c.Domain, StringComparison.Ordinal))
                && u.AbsolutePath.StartsWith(c.Path, StringComparison.Ordinal) && (!c.IsSecure || u.Scheme == "https")).ToList();
        }

        /// <summary>
        /// Keeps one Set-Cookie value: name=value with its Path, Secure and HttpOnly; Max-Age=0
        /// or an empty value removes the cookie.
        /// </summary>
        internal void Store(Uri u, string header) {
            // Only Path, Secure, HttpOnly and Max-Age=0 are read. Domain, Expires, SameSite and
            // other Max-Age values are ignored, so the cookie is always host-bound and lives until
            // it is replaced. A real browser honours all of these attributes.
            string[] parts = header.Split(';');
            int eq = parts[0].IndexOf('=');
            if (eq <= 0) return;
            CoreWebView2Cookie cookie = CreateCookie(parts[0].Substring(0, eq).Trim(), parts[0].Substring(eq + 1).Trim(), u.Host, "/");
            foreach (string part in parts.Skip(1)) {
                string[] kv = part.Split(new[] { '=' }, 2);
                string name = kv[0].Trim().ToLowerInvariant();
                if (name == "path" && kv.Length == 2) cookie.Path = kv[1].Trim();
                else if (name == "secure") cookie.IsSecure = true;
                else if (name == "httponly") cookie.IsHttpOnly = true;
                else if (name == "max-age" && kv.Length == 2 && kv[1].Trim() == "0") cookie.Value = "";
            }
            lock (cookies) cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
            if (cookie.Value.Length > 0) AddOrUpdateCookie(cookie);
        }
    }

    public class CoreWebView2 {
        readonly Control owner;
        /// <summary>
        /// Gzip and deflate are decoded, but a Brotli body arrives still encoded. A real browser
        /// decodes br as well.
        /// </summary>
        readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate });
        readonly List<KeyValuePair<Regex, CoreWebView2WebResourceContext>> filters = new List<KeyValuePair<Regex, CoreWebView2WebResourceContext>>();
        /// <summary>
        /// Numbers each Navigate; a navigation that a newer one has replaced stops at its next step.
        /// </summary>
        int navigation;
        /// <summary>
        /// "status method address" for each request of the current page, as the control paints it.
        /// </summary>
        internal readonly List<string> Lines = new List<string>();

        internal CoreWebView2(Control owner) { this.owner = owner; }

        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;

        /// <summary>
        /// The pattern's '*' matches any run of characters.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) {
            filters.Add(new KeyValuePair<Regex, CoreWebView2WebResourceContext>(new Regex("\\A" + Regex.Escape(uri).Replace("\\*", ".*") + "\\z"), ResourceContext));
        }

        public void Navigate(string uri) { Run(uri, ++navigation); }

        /// <summary>
        /// A page's scripts never run. Only the document and the iframe, script, img and stylesheet
        /// tags named in its HTML are requested, so anything the real page would load from script
        /// is never requested here.
        /// </summary>
        async void Run(string uri, int id) {
            bool success = false;
            try {
                for (int step = 0; step < 20; step++) {
                    CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri);
                    if (NavigationStarting != null) NavigationStarting(this, starting);
                    if (starting.Cancel || id != navigation) break;
                    Source = uri;
                    DocumentTitle = "";
                    Lines.Clear();
                    CoreWebView2WebResourceResponseView page = await Load(uri, CoreWebView2WebResourceContext.Document, null);
                    if (id != navigation) return;
                    string location = page.Headers.Where(h => string.Equals(h.Key, "Location", StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();
                    if (page.StatusCode >= 300 && page.StatusCode < 400 && location != null) { uri = new Uri(new Uri(uri), location).AbsoluteUri; continue; }
                    string html = page.Body == null ? "" : Encoding.UTF8.GetString(page.Body);
                    Match title = Regex.Match(html, @"<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    DocumentTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : "";
                    owner.Invalidate();
                    await LoadParts(uri, html, id);
                    success = page.StatusCode >= 200 && page.StatusCode < 300;
                    break;
                }
            } catch (Exception x) {
                Lines.Add("failed: " + x.Message);
            }
            owner.Invalidate();
            if (id == navigation && NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(success));
        }

        /// <summary>
        /// Loads what the page's iframe, script, img and stylesheet-link tags name, in document
        /// order; a part that cannot be loaded is listed and skipped.
        /// </summary>
        async Task LoadParts(string page, string html, int id) {
            foreach (Match tag in Regex.Matches(html, @"<(iframe|script|img|link)\b([^>]*)>", RegexOptions.IgnoreCase)) {
                string name = tag.Groups[1].Value.ToLowerInvariant();
                if (name == "link" && !Regex.IsMatch(tag.Groups[2].Value, @"\brel\s*=\s*[""']?stylesheet", RegexOptions.IgnoreCase)) continue;
                Match src = Regex.Match(tag.Groups[2].Value, @"\b(?:src|href)\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase);
                if (!src.Success || id != navigation) continue;
                string address = new Uri(new Uri(page), WebUtility.HtmlDecode(src.Groups[1].Value)).AbsoluteUri;
                try {
                    if (name == "iframe") {
                        CoreWebView2NavigationStartingEventArgs frame = new CoreWebView2NavigationStartingEventArgs(address);
                        if (FrameNavigationStarting != null) FrameNavigationStarting(this, frame);
                        if (frame.Cancel) { Lines.Add("cancelled frame " + address); continue; }
                    }
                    // A part answered with a 3xx is recorded as it is. Only the top-level document
                    // follows Location in Run, whereas a real browser also follows redirects for
                    // frames and subresources.
                    await Load(address, name == "iframe" ? CoreWebView2WebResourceContext.Document : name == "script" ? CoreWebView2WebResourceContext.Script
                        : name == "img" ? CoreWebView2WebResourceContext.Image : CoreWebView2WebResourceContext.Stylesheet, page);
                } catch (Exception x) {
                    Lines.Add("failed GET " + address + ": " + x.Message);
                }
            }
        }

        async Task<CoreWebView2WebResourceResponseView> Load(string uri, CoreWebView2WebResourceContext context, string referer) {
            CoreWebView2WebResourceRequest request = new CoreWebView2WebResourceRequest { Uri = uri, Method = "GET" };
            if (referer != null) request.Headers.List.Add(new KeyValuePair<string, string>("Referer", referer));
            CoreWebView2WebResourceResponse given = null;
            if (WebResourceRequested != null && filters.Any(f => (f.Value == CoreWebView2WebResourceContext.All || f.Value == context) && f.Key.IsMatch(uri))) {
                CoreWebView2WebResourceRequestedEventArgs args = new CoreWebView2WebResourceRequestedEventArgs(request, context);
                WebResourceRequested(this, args);
                await args.Deferred;
                given = args.Response;
            }
            CoreWebView2WebResourceResponseView view = given != null ? await Task.Run(() => FromHost(given)) : await Fetch(request);
            Lines.Add(view.StatusCode + " " + request.Method + " " + uri);
            owner.Invalidate();
            if (WebResourceResponseReceived != null) WebResourceResponseReceived(this, new CoreWebView2WebResourceResponseReceivedEventArgs(request, view));
            return view;
        }

        static CoreWebView2WebResourceResponseView FromHost(CoreWebView2WebResourceResponse given) {
            CoreWebView2WebResourceResponseView view = new CoreWebView2WebResourceResponseView { StatusCode = given.StatusCode, ReasonPhrase = given.ReasonPhrase };
            foreach (string line in given.HeaderBlock.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)) {
                int colon = line.IndexOf(':');
                if (colon > 0) view.Headers.List.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
            }
            if (given.Content != null) using (Stream content = given.Content) using (MemoryStream body = new MemoryStream()) { content.CopyTo(body); view.Body = body.ToArray(); }
            return view;
        }

        async Task<CoreWebView2WebResourceResponseView> Fetch(CoreWebView2WebResourceRequest request) {
            Uri u = new Uri(request.Uri);
            using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, u)) {
                foreach (KeyValuePair<string, string> h in request.Headers) message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                // Only the Referer and Cookie headers are sent. The headers a real browser adds,
                // such as User-Agent, Accept and Origin, are missing, so a handler that reads them
                // sees none.
                string cookie = string.Join("; ", CookieManager.For(u).Select(c => c.Name + "=" + c.Value));
                if (cookie.Length > 0) message.Headers.TryAddWithoutValidation("Cookie", cookie);
                using (HttpResponseMessage response = await client.SendAsync(message)) {
                    CoreWebView2WebResourceResponseView view = new CoreWebView2WebResourceResponseView { StatusCode = (int)response.StatusCode, ReasonPhrase = response.ReasonPhrase };
                    foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers.Concat(response.Content.Headers))
                        foreach (string value in h.Value) view.Headers.List.Add(new KeyValuePair<string, string>(h.Key, value));
                    IEnumerable<string> set;
                    if (response.Headers.TryGetValues("Set-Cookie", out set)) foreach (string value in set) CookieManager.Store(u, value);
                    view.Body = await response.Content.ReadAsByteArrayAsync();
                    return view;
                }
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        CoreWebView2Environment environment;

        public WebView2() { BackColor = Color.White; DoubleBuffered = true; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            // A second call returns at once and ignores its environment argument. The real control
            // throws when it is called again with a different environment.
            if (CoreWebView2 != null) return;
            this.environment = environment ?? await CoreWebView2Environment.CreateAsync();
            CoreWebView2 = new CoreWebView2(this);
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            string text = CoreWebView2.Source + "\n" + CoreWebView2.DocumentTitle + "\n\n" + string.Join("\n", CoreWebView2.Lines);
            e.Graphics.DrawString(text, Font, Brushes.Black, ClientRectangle);
        }

        /// <summary>
        /// Releases the browser's lockfile.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && environment != null) environment.Lock.Dispose();
            base.Dispose(disposing);
        }
    }
}
