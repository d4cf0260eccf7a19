/*
 * Reuse of downloaded files and the network report, through the WebView2 stand-in against a local
 * test server, and the traffic meter's rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace ZenvaRen.Tests {
public class BrowserTests {
    /// <summary>
    /// The config turns on the meter, revalidation for every .js path, the verified store for every
    /// .png path with immutable serving, and a header rule setting X-Test on .js responses, and
    /// each assertion below leans on one of these.
    /// </summary>
    const string Config = "{\"schema\":1,\"features\":{\"meter\":{\"enabled\":true},\"revalidate\":{\"enabled\":true,\"allow\":[\"/*.js\"]},"
        + "\"verifiedStore\":{\"enabled\":true,\"allow\":[\"/*.png\"],\"serveImmutable\":true},"
        + "\"headers\":{\"enabled\":true,\"rules\":[{\"match\":\"/*.js\",\"set\":{\"X-Test\":\"1\"}}]}}}";

    /// <summary>
    /// Serves a page with a revalidated script, an immutable verified image and three verified
    /// images; once changed is set, the three images change under their old hash.
    /// </summary>
    static HttpListener Serve(string origin, Func<bool> changed) {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(origin + "/");
        listener.Start();
        // The serving loop runs on a background thread so it cannot keep the test process alive,
        // and GetContext throws once the listener stops, which ends the loop.
        new Thread(() => {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath;
                // Every path other than the page answers with its own path as the body, so each
                // file's bytes differ and each image gets its own hash.
                byte[] body = Make.Utf8(path == "/page.html" ? "<script src=\"/a.js\"></script><img src=\"/b.png\"><img src=\"/c1.png\"><img src=\"/c2.png\"><img src=\"/c3.png\">" : path);
                HttpListenerResponse response = context.Response;
                if (path == "/a.js") {
                    response.AddHeader("Cache-Control", "private, no-cache");
                    response.AddHeader("ETag", "\"v1\"");
                    // A request that carries the ETag from the first load gets an empty 304, which
                    // is what the revalidated marker and the proxy304 counter observe.
                    if (context.Request.Headers["If-None-Match"] == "\"v1\"") { response.StatusCode = 304; response.Close(); continue; }
                } else if (path.EndsWith(".png")) {
                    response.AddHeader("Cache-Control", path == "/b.png" ? "public, immutable" : "public");
                    // The hash is taken before the body may change, so after the switch the served
                    // bytes no longer match the hash their ETag still names.
                    response.AddHeader("ETag", "\"sha256-" + ContentKeys.Sha256Hex(body) + "\"");
                    // The flag is read on every request, so the switch only affects requests made
                    // after it is set.
                    if (changed()) body = Make.Utf8(path + " changed");
                }
                response.Close(body, false);
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    /// <summary>
    /// The second load is answered from the stores, a changed file is dropped and
    /// three hash mismatches trip the verified store; the requests are metered into a report.
    /// </summary>
    [Fact]
    public void SecondLoadIsAnsweredFromTheStoresAndMetered() {
        // Binding port 0 has the OS pick a free loopback port, and the TCP listener is stopped
        // right away so the HTTP listener can take that port as the origin.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string origin = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port, dir = Make.Temp();
        free.Stop();
        bool changed = false;
        HttpListener server = Serve(origin, () => changed);
        WebFeatures features = new WebFeatures(origin, dir, LauncherConfig.Parse(Make.Utf8(Config), null), () => new string('t', 43));
        // Each response overwrites its path's entry, so after both loads the asserts see the
        // second load's markers.
        Dictionary<string, string> markers = new Dictionary<string, string>();
        string injected = null;
        Ui.Run(done => {
            Form form = new Form();
            WebView2 view = new WebView2 { Dock = DockStyle.Fill };
            form.Controls.Add(view);
            form.Shown += async (_, __) => {
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dir, "browser"), null);
                await view.EnsureCoreWebView2Async(environment);
                CoreWebView2 core = view.CoreWebView2;
                // The filter on "*" with all contexts sends every request through TryBegin,
                // letting the features answer from their stores before the network.
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += (s, e) => features.TryBegin(core, environment, e);
                core.WebResourceResponseReceived += (s, e) => {
                    HeaderList headers = new HeaderList(e.Response.Headers);
                    markers[new Uri(e.Request.Uri).AbsolutePath] = headers.Get(ConditionalRules.MarkerHeader);
                    if (e.Request.Uri.EndsWith("/a.js")) injected = headers.Get("X-Test");
                    // Observe is what learns files from network responses, and Learned counts them
                    // for the wait below.
                    features.Observe(core, e);
                };
                core.NavigationCompleted += (s, e) => {
                    // The second load completes with changed already true, so the form closes and
                    // done lets Ui.Run return.
                    if (changed) { form.Close(); done(); return; }
                    // Learning ends on the thread pool: wait for the five files, then load again.
                    for (int i = 0; i < 100 && features.Learned < 5; i++) { Thread.Sleep(50); Application.DoEvents(); }
                    Thread.Sleep(500);
                    // Setting the flag before navigating makes every image fetched by the second
                    // load arrive under its old hash with new bytes.
                    changed = true;
                    core.Navigate(origin + "/page.html");
                };
                core.Navigate(origin + "/page.html");
            };
            form.Show();
        }, 60);
        // Stopping the listener makes GetContext throw, which ends the serving thread.
        server.Stop();
        Assert.Equal("revalidated", markers["/a.js"]);
        Assert.Equal("1", injected);
        Assert.Equal("local", markers["/b.png"]);
        Dictionary<string, object> counters = features.Counters();
        // Exactly one 304 was answered: the script's revalidation on the second load.
        Assert.Equal(1L, counters["proxy304"]);
        // A null marker means c1.png came from the network without a store marker after its hash
        // mismatch.
        Assert.Null(markers["/c1.png"]);
        // The three mismatches of c1, c2 and c3 are what trip the verified store.
        Assert.Equal(true, counters["verifiedTripped"]);
        // Write returns the path of the report file it created in that directory, which is read
        // back to check the sources and the listed c3.png.
        string report = File.ReadAllText(features.Meter.Write(Path.Combine(dir, "NetworkReports"), counters));
        Assert.Contains("\"source\":\"launcher-local\"", report);
        Assert.Contains("\"source\":\"launcher-revalidated\"", report);
        Assert.Contains("\"path\":\"/c3.png\"", report);
    }

    [Fact]
    public void MeterMasksFoldsAndRotates() {
        const string origin = "https://game.example";
        // Traced: 12345 becomes :n, the 17 hex digits and the GUID each become :h, the 65 x's
        // become :long, app-1a2b3c4d.js becomes app.:h.js, and the query string is dropped.
        Assert.Equal("/item/:n/:h/:h/:long/app.:h.js", TrafficMeter.Normalize(origin + "/item/12345/0123456789abcdef0/" + Guid.NewGuid() + "/" + new string('x', 65) + "/app-1a2b3c4d.js?q=1", origin));
        Assert.Equal("(other-origin) other.example", TrafficMeter.Normalize("https://other.example/x", origin));
        Assert.Equal("(data)", TrafficMeter.Normalize("data:text/plain,x", origin));
        Assert.Equal("(invalid)", TrafficMeter.Normalize("::bad", origin));
        TrafficMeter meter = new TrafficMeter();
        // Two more distinct paths than MaxRows are recorded to overflow the row table.
        for (int i = 0; i < TrafficMeter.MaxRows + 2; i++) meter.Record("GET", "/p" + i, "network", 200, 10);
        Dictionary<string, object> snapshot = (Dictionary<string, object>)meter.Snapshot(null);
        Assert.Equal(TrafficMeter.MaxRows + 1, ((List<object>)snapshot["rows"]).Count);
        Assert.Equal(2L, snapshot["droppedDistinctRows"]);
        string dir = Make.Temp();
        // Eleven dated reports already exist before Write runs.
        for (int i = 0; i < 11; i++) File.WriteAllText(Path.Combine(dir, "network-report-200001" + i.ToString("00") + "T000000Z.json"), "{}");
        meter.Write(dir, null);
        string[] reports = Directory.GetFiles(dir).Select(Path.GetFileName).ToArray();
        // The directory ends with 11 files including the last-report file, and the two oldest
        // names are the ones removed.
        Assert.Equal(11, reports.Length);
        Assert.Contains("network-report-last.json", reports);
        Assert.DoesNotContain("network-report-20000100T000000Z.json", reports);
        Assert.DoesNotContain("network-report-20000101T000000Z.json", reports);
    }
}
}
