/*
 * What the tests share: a handler that answers from a function and keeps the requests, a signing
 * key the test run makes for itself, small helpers for bodies, compression and temp folders, and
 * the one thread that runs Windows Forms for the whole run (Mono serves a single UI thread).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ZenvaRen.Tests {
sealed class Handler : HttpMessageHandler {
    readonly Func<HttpRequestMessage, HttpResponseMessage> answer;
    public readonly List<HttpRequestMessage> Requests = new List<HttpRequestMessage>();
    public Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) { this.answer = answer; }
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
        lock (Requests) Requests.Add(request);
        return Task.FromResult(answer(request));
    }
}

static class Make {
    public static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(3072);
    public static readonly string[] Trusted = { Key.ToXmlString(false) };

    public static string Sign(byte[] data, RSACryptoServiceProvider key = null) {
        return Convert.ToBase64String((key ?? Key).SignData(data, CryptoConfig.MapNameToOID("SHA256")));
    }

    public static byte[] Utf8(string text) { return Encoding.UTF8.GetBytes(text); }

    public static HttpResponseMessage Response(HttpStatusCode status, byte[] body = null, string type = null, string encoding = null) {
        HttpResponseMessage response = new HttpResponseMessage(status) { Content = new ByteArrayContent(body ?? new byte[0]) };
        if (type != null) response.Content.Headers.TryAddWithoutValidation("Content-Type", type);
        if (encoding != null) response.Content.Headers.ContentEncoding.Add(encoding);
        return response;
    }

    public static byte[] Gzip(byte[] data) {
        using (MemoryStream output = new MemoryStream()) {
            using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress)) gzip.Write(data, 0, data.Length);
            return output.ToArray();
        }
    }

    public static byte[] Brotli(byte[] data) { return BrotliSharpLib.Brotli.CompressBuffer(data, 0, data.Length); }

    public static string Temp() {
        string dir = Path.Combine(Path.GetTempPath(), "zenvaren-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

static class Ui {
    static Control host;

    static Control Host() {
        lock (typeof(Ui)) {
            if (host != null) return host;
            ManualResetEventSlim ready = new ManualResetEventSlim();
            Control created = null;
            Thread thread = new Thread(() => {
                created = new Control();
                created.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return host = created;
        }
    }

    /// <summary>
    /// Runs start on the UI thread and waits until it calls the action it is given.
    /// </summary>
    public static void Run(Action<Action> start, int seconds) {
        ManualResetEventSlim finished = new ManualResetEventSlim();
        Host().BeginInvoke((Action)(() => start(finished.Set)));
        Assert.True(finished.Wait(TimeSpan.FromSeconds(seconds)), "the UI work did not finish");
    }
}
}
