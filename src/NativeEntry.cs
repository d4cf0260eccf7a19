/*
 * Opens a launcher session with the game server by proving possession of a fresh RSA key. It posts
 * the public key to a challenge endpoint, then signs the returned id and nonce together with the
 * origin. It posts that signature to a completion endpoint, which returns a sign-in token and
 * cookie name. Both replies must match fixed formats before the token is kept.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http;
namespace ZenvaRen {
internal sealed class NativeEntry
{
    public string Token { get; private set; }
    public string CookieName { get; private set; }
    /// <summary>
    /// Base64url without padding; for example, exponent bytes 01 00 01 become AQAB.
    /// </summary>
    private static string Url64(byte[] b) {
        return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
    /// <summary>
    /// Accepts exactly 43 base64url characters, the unpadded length of a 32-byte value.
    /// </summary>
    private static bool TokenValid(string s) {
        return s != null && Regex.IsMatch(s, @"\A[A-Za-z0-9_-]{43}\z");
    }
    public static async Task<NativeEntry> OpenAsync(string origin, bool privateStage) {
        Uri parsed;
        // The origin must be absolute and equal its own scheme-and-authority part, so any path,
        // query or trailing slash fails. Only https is allowed, except for one fixed local http
        // origin in the private stage.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out parsed) ||
            parsed.GetLeftPart(UriPartial.Authority) != origin ||
            (parsed.Scheme != "https" &&
            (!privateStage || origin != "http://127.0.0.1:18084"))) {
            throw new InvalidOperationException("Launcher entry requires a trusted game origin.");
        }
        // Redirects, cookies and Windows credentials are turned off, so each request goes only to
        // the checked origin and carries nothing extra.
        HttpClientHandler handler = new HttpClientHandler();
        handler.AllowAutoRedirect = false;
        handler.UseCookies = false;
        handler.UseDefaultCredentials = false;
        using (handler)
        using (HttpClient client = new HttpClient(handler))
        {
            client.Timeout = TimeSpan.FromSeconds(12);
            // A response larger than 8192 bytes makes the request fail.
            client.MaxResponseContentBufferSize = 8192;
            using (RSACryptoServiceProvider rsa =
                new RSACryptoServiceProvider(2048))
            {
                // The key pair exists only for this call and is not kept in the key container.
                rsa.PersistKeyInCsp = false;
                RSAParameters parameters = rsa.ExportParameters(false);
                JavaScriptSerializer json = new JavaScriptSerializer();
                json.MaxJsonLength = 8192;
                Dictionary<string, object> challenge = await Post(client,
                    origin + "/__launcher/challenge",
                    new { modulus = Url64(parameters.Modulus), exponent =
                        Url64(parameters.Exponent) }, json);
                string id = (string)challenge["id"];
                string nonce = (string)challenge["nonce"];
                // The challenge must echo this origin and protocol 1; a missing field throws
                // KeyNotFoundException, and a non-string id or nonce throws InvalidCastException.
                if (!TokenValid(id) || !TokenValid(nonce) ||
                    (string)challenge["origin"] != origin ||
                    Convert.ToInt32(challenge["protocol"]) != 1)
                    throw new InvalidOperationException("Invalid launcher challenge.");
                // The signed text joins a fixed label, the origin, the id and the nonce, each
                // followed by a newline, so a signature is tied to one origin and one challenge.
                byte[] message = Encoding.UTF8.GetBytes("PW-LAUNCHER-v1\n" +
                    origin + "\n" + id + "\n" + nonce + "\n");
                string signature = Convert.ToBase64String(rsa.SignData(message,
                    CryptoConfig.MapNameToOID("SHA256")));
                Dictionary<string, object> session = await Post(client,
                    origin + "/__launcher/complete", new
                    { id = id, signature = signature }, json);
                string token = (string)session["token"];
                string cookieName = (string)session["cookieName"];
                // The cookie name is fixed per stage: PWLauncherPrivate in the private stage and
                // __Host-PWLauncher otherwise.
                if (!TokenValid(token) || cookieName !=
                    (privateStage ? "PWLauncherPrivate" : "__Host-PWLauncher"))
                    throw new InvalidOperationException("Invalid launcher session.");
                return new NativeEntry { Token = token, CookieName = cookieName };
            }
        }
    }
    /// <summary>
    /// Any status other than 200, or a media type other than application/json, throws with a
    /// message asking the user to reload.
    /// </summary>
    private static async Task<Dictionary<string, object>> Post(
        HttpClient client, string url, object value, JavaScriptSerializer json) {
        using (StringContent body = new StringContent(json.Serialize(value),
            Encoding.UTF8, "application/json"))
        using (HttpResponseMessage response = await client.PostAsync(url, body)) {
            if (response.StatusCode != HttpStatusCode.OK ||
                response.Content.Headers.ContentType == null ||
                response.Content.Headers.ContentType.MediaType != "application/json")
                throw new InvalidOperationException("Game launcher entry is unavailable. Please reload the launcher.");
            string text = await response.Content.ReadAsStringAsync();
            return json.Deserialize<Dictionary<string, object>>(text);
        }
    }
}
}
