/*
 * The game window: hosts the WebView2 browser for one server target and joins the launcher's parts
 * to it. On start it opens the launcher session, fetches the config, stages or discards a
 * self-update and checks the resource cache, then loads the world page. Navigations, frames and
 * requests pass through ServerTarget and Policy, and what they refuse is counted in
 * ChallengeCounters, shown beside the page. Same-origin files the resource cache lists are served
 * from it; other same-origin requests go to WebFeatures, which also meters every response.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ZenvaRen {
internal sealed class Window : Form {
    readonly ServerTarget target;
    readonly Policy policy;
    /// <summary>
    /// LocalApplicationData/ZenvaRenMMO: the resource cache, the stores and the network reports.
    /// </summary>
    readonly string appData;
    /// <summary>
    /// The browser's data folder; a private profile's folder is deleted on close.
    /// </summary>
    readonly string browserData;
    readonly bool privateProfile;
    readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill };
    readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
    readonly Label counters = new Label { Dock = DockStyle.Right, Width = 230 };
    readonly ChallengeCounters challenges = new ChallengeCounters();
    readonly CancellationTokenSource closing = new CancellationTokenSource();
    readonly SelfUpdater updater = SelfUpdater.ForThisInstall();
    CoreWebView2Environment environment;
    ConfigClient config;
    WebFeatures features;
    ResourceCache cache;
    System.Windows.Forms.Timer refresh;
    /// <summary>
    /// The state and client_id of the Discord sign-in under way, kept from its authorize step.
    /// </summary>
    string signInState, signInApp;
    bool signingIn, prefetching, closed;

    public Window(ServerTarget target, string privateProfile) {
        this.target = target;
        policy = new Policy(target);
        appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenvaRenMMO");
        this.privateProfile = privateProfile != null;
        browserData = privateProfile == null ? Path.Combine(appData, "WebView2")
            : Path.Combine(Path.GetTempPath(), "ZenvaRen-" + (target == ServerTarget.Production ? "Production" : "Preview") + "-" + privateProfile);
        Text = "ZenvaRen MMO";
        ClientSize = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(view);
        Controls.Add(counters);
        Controls.Add(status);
        ShowCounters();
        Shown += async (_, __) => await StartAsync();
    }

    async Task StartAsync() {
        NativeEntry session;
        try {
            status.Text = "Opening the launcher session...";
            session = await NativeEntry.OpenAsync(target.Origin, target.IsPrivateStage);
        } catch (Exception x) {
            status.Text = x.Message;
            return;
        }
        string token = session.Token;
        config = new ConfigClient(target.Origin);
        config.SetLauncherToken(token);
        LocalPolicy local = LocalPolicy.Load();
        LauncherConfig current = await config.RefreshAsync(true, local);
        if (closed) return;
        features = new WebFeatures(target.Origin, appData, current, () => token);
        if (current.RefreshSeconds > 0) {
            refresh = new System.Windows.Forms.Timer { Interval = current.RefreshSeconds * 1000 };
            refresh.Tick += async (_, __) => features.Apply(await config.RefreshAsync(false, local));
            refresh.Start();
        }
        cache = new ResourceCache(target.Origin, appData, target.IsPrivateStage, ResourceCacheOptions.From(current));
        cache.SetLauncherToken(token);
        cache.Progress = text => { if (!closed) BeginInvoke((Action)(() => status.Text = text)); };
        if (current.SelfUpdate) StageUpdate(token);
        else updater.DiscardStaged();
        status.Text = "Checking game resources...";
        try {
            await cache.CheckAsync();
            status.Text = "";
        } catch (Exception x) {
            // The game then loads from the network.
            status.Text = x.Message;
        }
        if (closed) return;
        environment = await CoreWebView2Environment.CreateAsync(null, browserData, null);
        await view.EnsureCoreWebView2Async(environment);
        CoreWebView2 core = view.CoreWebView2;
        CoreWebView2Cookie cookie = core.CookieManager.CreateCookie(session.CookieName, token, new Uri(target.Origin).Host, "/");
        cookie.IsSecure = true;
        cookie.IsHttpOnly = true;
        core.CookieManager.AddOrUpdateCookie(cookie);
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.NavigationStarting += OnNavigationStarting;
        core.FrameNavigationStarting += OnFrameNavigationStarting;
        core.WebResourceRequested += OnWebResourceRequested;
        core.WebResourceResponseReceived += OnWebResourceResponseReceived;
        core.NavigationCompleted += OnNavigationCompleted;
        core.Navigate(target.World);
    }

    async void StageUpdate(string token) {
        try {
            using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false, AutomaticDecompression = DecompressionMethods.None })
                await updater.StageAsync(target.Origin, handler, token, closing.Token);
        } catch (Exception) {
            // Staging is tried again at the next start.
        }
    }

    /// <summary>
    /// Lets a top-level navigation go only to a game document or through the Discord sign-in
    /// steps, each bound to the state and client_id of its authorize step.
    /// </summary>
    void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
        string state, app;
        if (target.IsReloadableGameDocument(e.Uri)) { signingIn = false; return; }
        if (target.IsLegacyLogin(e.Uri)) {
            // A new sign-in starts its challenge counts afresh.
            challenges.Reset();
            ShowCounters();
            signingIn = true;
            signInState = signInApp = null;
            return;
        }
        if (policy.Authorize(e.Uri, out state, out app)) { signInState = state; signInApp = app; return; }
        if (policy.Login(e.Uri, signInState, signInApp) || policy.Return(e.Uri, signInState)) return;
        e.Cancel = true;
        if (signingIn) status.Text = new SignInFailure("Sign-in was stopped at a page outside the Discord sign-in: " + e.Uri).Message;
    }

    void OnFrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
        if (target.SameOrigin(e.Uri) || Policy.CaptchaFrame(e.Uri) || Policy.MediaFrame(e.Uri)) return;
        e.Cancel = true;
        challenges.FrameBlocked(e.Uri);
        ShowCounters();
    }

    void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
        string uri = e.Request.Uri, method = e.Request.Method;
        if (target.SameOrigin(uri)) {
            ResourceEntry entry = cache.Match(method, uri);
            if (entry != null) ServeCached(e, entry);
            else features.TryBegin(view.CoreWebView2, environment, e);
            return;
        }
        CoreWebView2HttpRequestHeaders headers = e.Request.Headers;
        string origin = headers.Contains("Origin") ? headers.GetHeader("Origin") : null;
        string referer = headers.Contains("Referer") ? headers.GetHeader("Referer") : null;
        if (Policy.Resource(method, uri) || Policy.CaptchaResource(method, uri, e.ResourceContext.ToString(), origin, referer)) return;
        e.Response = environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
        challenges.RequestBlocked(uri);
        ShowCounters();
    }

    /// <summary>
    /// Answers from the cached file, marked with its hash for WebFeatures.Observe; when the file
    /// cannot be had, no response is set and the request goes to the network.
    /// </summary>
    async void ServeCached(CoreWebView2WebResourceRequestedEventArgs e, ResourceEntry entry) {
        CoreWebView2Deferral deferral = e.GetDeferral();
        try {
            string file = await cache.EnsureAsync(entry);
            string headers = "Content-Type: " + entry.contentType + "\r\nX-ZenvaRen-Resource-SHA256: " + entry.sha256 + "\r\n";
            e.Response = environment.CreateWebResourceResponse(File.OpenRead(file), 200, "OK", headers + features.ExtraHeaders(e.Request.Uri, headers));
        } catch (Exception) {
        } finally {
            deferral.Complete();
        }
    }

    void OnWebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e) {
        challenges.Response(e.Request.Uri, e.Response.StatusCode);
        ShowCounters();
        features.Observe(view.CoreWebView2, e);
    }

    void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) {
        if (!e.IsSuccess || !target.IsGameDocument(view.CoreWebView2.Source)) return;
        updater.ConfirmHealthy();
        if (prefetching) return;
        prefetching = true;
        _ = features.PrefetchAsync(cache, () => closed);
    }

    void ShowCounters() { counters.Text = "Challenge counters" + Environment.NewLine + challenges.Summary(); }

    protected override void OnFormClosed(FormClosedEventArgs e) {
        closed = true;
        closing.Cancel();
        if (refresh != null) refresh.Dispose();
        if (features != null) {
            if (features.MeterOn) {
                Dictionary<string, object> launcher = features.Counters();
                launcher["configRequests"] = config.Requests;
                launcher["configWireBytes"] = config.WireBytes;
                launcher["configOutcome"] = config.LastOutcome;
                launcher["resourceRevision"] = cache.Revision;
                launcher["resourceDownloadedBytes"] = cache.DownloadedBytes;
                launcher["resourceCacheHits"] = cache.CacheHits;
                launcher["resourceWireBytes"] = cache.WireBytes;
                launcher["manifestDownloadedBytes"] = cache.ManifestDownloadedBytes;
                launcher["manifestUnchanged"] = cache.ManifestUnchanged;
                launcher["deltaApplied"] = cache.DeltaApplied;
                launcher["deltaFallbacks"] = cache.DeltaFallbacks;
                launcher["deltaSavedBytes"] = cache.DeltaSavedBytes;
                try { features.Meter.Write(Path.Combine(appData, "NetworkReports"), launcher); } catch (Exception) { }
            }
            features.Dispose();
        }
        view.Dispose();
        // What cannot be deleted now is left for TempCleanup.
        if (privateProfile) try { Directory.Delete(browserData, true); } catch (Exception) { }
        base.OnFormClosed(e);
    }
}
}
