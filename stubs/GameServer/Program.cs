/*
 * Stand-in for the game's server and for Discord's sign-in pages, which cannot be reached from this
 * machine. It serves HTTPS on 127.0.0.1:443 (setup.sh makes the certificate and points the names
 * at this machine) and answers by Host. game.example and preview.example get what the launcher
 * calls: the production marker (game.example only; --no-marker leaves it out), the account probe,
 * the launcher session (RSA challenge and completion), the launcher config from
 * launcher-config.json, the resource manifest and files from assets/, the Discord sign-in
 * redirects and the world page. discord.com gets a plain authorize step that hands back a code.
 * Run from this folder.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

bool marker = !args.Contains("--no-marker");
const string ClientId = "104785398412907563";
const string LauncherCookie = "__Host-PWLauncher";
const string SessionCookie = "zr_session";

var challenges = new ConcurrentDictionary<string, (RSAParameters Key, string Nonce, string Origin)>();
var tokens = new ConcurrentDictionary<string, bool>();
var sessions = new ConcurrentDictionary<string, bool>();
var states = new ConcurrentDictionary<string, bool>();

// The manifest lists every file under assets/ as /assets/<name>; its revision hashes the list.
var assets = new SortedDictionary<string, (byte[] Body, string Type)>(StringComparer.Ordinal);
foreach (string file in Directory.GetFiles("assets", "*", SearchOption.AllDirectories))
    assets["/" + Path.GetRelativePath(".", file).Replace('\\', '/')] = (File.ReadAllBytes(file), ContentType(file));
var resources = assets.Select(a => new { path = a.Key, sha256 = Hex(a.Value.Body), bytes = a.Value.Body.Length, contentType = a.Value.Type }).ToArray();
byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new {
    schema = 1, revision = Hex(Encoding.UTF8.GetBytes(string.Join("\n", resources.Select(r => r.path + " " + r.sha256)))), resources });
byte[] config = File.ReadAllBytes("launcher-config.json");

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443,
    l => l.UseHttps(X509Certificate2.CreateFromPemFile("certs/server.pem", "certs/server.key"))));
var app = builder.Build();

app.Run(async context => {
    HttpRequest request = context.Request;
    HttpResponse response = context.Response;
    string host = request.Host.Host, path = request.Path.Value, origin = "https://" + host;
    bool signedIn = request.Cookies.TryGetValue(SessionCookie, out string session) && sessions.ContainsKey(session);

    if (host == "discord.com") {
        // The plain sign-in: an authorize request in the launcher's shape is answered with a code.
        var q = request.Query;
        if (path == "/oauth2/authorize" && q["client_id"] == ClientId && q["response_type"] == "code" && q["state"].Count == 1
            && Uri.TryCreate(q["redirect_uri"], UriKind.Absolute, out Uri back) && back.AbsolutePath == "/api/account/discord/callback")
            response.Redirect(back + "?code=" + Random32() + "&state=" + Uri.EscapeDataString(q["state"]));
        else response.StatusCode = 400;
        return;
    }
    if (host != "game.example" && host != "preview.example") { response.StatusCode = 404; return; }

    switch (request.Method + " " + path) {
        case "GET /.well-known/zenvaren-launcher-production-v1":
            if (!marker || host != "game.example") { response.StatusCode = 404; return; }
            response.ContentType = "text/plain";
            await response.WriteAsync("zenvaren-production-v1:active");
            return;
        case "GET /api/auth/user":
            response.StatusCode = signedIn ? 200 : 401;
            await response.WriteAsJsonAsync(signedIn ? (object)new { id = session.Substring(0, 8) } : new { error = "unauthorized" });
            return;
        case "POST /__launcher/challenge": {
            var key = await request.ReadFromJsonAsync<Dictionary<string, string>>();
            string id = Random32(), nonce = Random32();
            challenges[id] = (new RSAParameters { Modulus = Base64Url(key["modulus"]), Exponent = Base64Url(key["exponent"]) }, nonce, origin);
            await response.WriteAsJsonAsync(new { id, nonce, origin, protocol = 1 });
            return;
        }
        case "POST /__launcher/complete": {
            Dictionary<string, string> done = null;
            try { done = await request.ReadFromJsonAsync<Dictionary<string, string>>(); } catch (Exception) { }
            // Each challenge is used once, and only by the key it was given.
            if (done == null || !done.TryGetValue("id", out string id) || id == null || !challenges.TryRemove(id, out var challenge)
                || challenge.Origin != origin || !Verify(challenge.Key, "PW-LAUNCHER-v1\n" + origin + "\n" + id + "\n" + challenge.Nonce + "\n", done.GetValueOrDefault("signature"))) {
                response.StatusCode = 403;
                await response.WriteAsJsonAsync(new { error = "forbidden" });
                return;
            }
            string token = Random32();
            tokens[token] = true;
            await response.WriteAsJsonAsync(new { token, cookieName = LauncherCookie });
            return;
        }
        case "GET /.well-known/zenvaren-launcher-config-v1.json":
            if (!tokens.ContainsKey(request.Headers["X-ZenvaRen-Launcher"].ToString())) {
                response.StatusCode = 401;
                await response.WriteAsJsonAsync(new { error = "launcher session required" });
                return;
            }
            // No X-ZenvaRen-Signature: nobody here holds the trust anchors' keys.
            await Send(context, config, "application/json");
            return;
        case "GET /.well-known/zenvaren-resources-v1.json":
            await Send(context, manifest, "application/json");
            return;
        case "GET /":
        case "GET /world":
        case "GET /world/":
            if (!signedIn) { response.Redirect("/api/account/discord/login?from=%2Fworld"); return; }
            bool launcher = request.Cookies.TryGetValue(LauncherCookie, out string cookie) && tokens.ContainsKey(cookie);
            response.ContentType = "text/html; charset=utf-8";
            // The frame and the second script are ones the launcher refuses, for its challenge counters.
            await response.WriteAsync("<!doctype html><html><head><title>ZenvaRen world (launcher session: " + (launcher ? "yes" : "no") + ")</title>"
                + string.Concat(assets.Keys.Where(p => p.EndsWith(".css")).Select(p => "<link rel=\"stylesheet\" href=\"" + p + "\">")) + "</head><body><h1>World</h1>"
                + string.Concat(assets.Keys.Where(p => p.EndsWith(".png")).Select(p => "<img src=\"" + p + "\">"))
                + string.Concat(assets.Keys.Where(p => p.EndsWith(".js")).Select(p => "<script src=\"" + p + "\"></script>"))
                + "<iframe src=\"https://ads.invalid/frame\"></iframe><script src=\"https://api.hcaptcha.com/1/api.js\"></script></body></html>");
            return;
        case "GET /api/account/discord/login":
            if (request.QueryString.Value != "?from=%2Fworld") { response.StatusCode = 400; return; }
            string state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            states[state] = true;
            response.Redirect("https://discord.com/oauth2/authorize?client_id=" + ClientId + "&redirect_uri="
                + Uri.EscapeDataString(origin + "/api/account/discord/callback") + "&response_type=code&scope=identify&state=" + state + "&prompt=consent");
            return;
        case "GET /api/account/discord/callback":
            if (request.Query["code"].Count != 1 || !states.TryRemove(request.Query["state"].ToString(), out _)) { response.StatusCode = 400; return; }
            string sessionId = Random32();
            sessions[sessionId] = true;
            response.Cookies.Append(SessionCookie, sessionId, new CookieOptions { Secure = true, HttpOnly = true, Path = "/" });
            response.Redirect("/world");
            return;
    }
    if (request.Method == "GET" && assets.TryGetValue(path, out var asset)) { await Send(context, asset.Body, asset.Type); return; }
    response.StatusCode = 404;
});
app.Run();

// A body under an ETag of its quoted SHA-256, or 304 when the request already holds it.
static async Task Send(HttpContext context, byte[] body, string type) {
    string tag = "\"" + Hex(body) + "\"";
    context.Response.Headers.ETag = tag;
    if (context.Request.Headers.IfNoneMatch.ToString() == tag) { context.Response.StatusCode = 304; return; }
    context.Response.ContentType = type;
    await context.Response.Body.WriteAsync(body);
}

static bool Verify(RSAParameters key, string message, string signature) {
    try {
        using RSA rsa = RSA.Create(key);
        return rsa.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    } catch (Exception) { return false; }
}

static string Random32() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
static byte[] Base64Url(string text) => Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight((text.Length + 3) / 4 * 4, '='));
static string Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
static string ContentType(string file) => Path.GetExtension(file) switch {
    ".css" => "text/css", ".js" => "application/javascript", ".png" => "image/png", _ => "application/octet-stream" };
