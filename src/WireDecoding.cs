/*
 * Reads response bodies as they came over the wire and decodes their content coding. ReadAllAsync
 * buffers a whole body and counts its wire bytes; CopyDecoded streams a decoded body into another
 * stream. Identity, gzip and Brotli are understood. Data that cannot be decoded, another coding
 * and a body past its limit throw InvalidDataException. CountingStream counts and limits the raw
 * bytes read from a body.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZenvaRen {
public sealed class DecodedBody {
    public byte[] Body;
    public long WireBytes;
}

public static class WireDecoding {
    /// <summary>
    /// The response's Content-Encoding in lowercase, "identity" when it has none; several codings
    /// come back joined with commas, which no decoder takes.
    /// </summary>
    public static string Coding(HttpResponseMessage response) {
        if (response.Content == null || response.Content.Headers.ContentEncoding.Count == 0) return "identity";
        return string.Join(",", response.Content.Headers.ContentEncoding).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Reads the raw body, at most max bytes, then decodes it; the decoded body is held to max
    /// as well.
    /// </summary>
    public static async Task<DecodedBody> ReadAllAsync(HttpResponseMessage response, int max, CancellationToken token) {
        string coding = Coding(response);
        byte[] wire;
        using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        using (MemoryStream raw = new MemoryStream()) {
            byte[] buffer = new byte[65536];
            int n;
            while ((n = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0) {
                if (raw.Length + n > max) throw new InvalidDataException("Response body exceeds its limit");
                raw.Write(buffer, 0, n);
            }
            wire = raw.ToArray();
        }
        using (MemoryStream output = new MemoryStream()) {
            if (CopyDecoded(new MemoryStream(wire, false), coding, output, max, null, token) > max) throw new InvalidDataException("Decoded body exceeds its limit");
            return new DecodedBody { Body = output.ToArray(), WireBytes = wire.Length };
        }
    }

    /// <summary>
    /// Returns the number of decoded bytes written; once that passes maxOutput it stops, so a
    /// result above maxOutput means the body was longer. wire is the caller's counter over the raw
    /// input, which limits it.
    /// </summary>
    public static long CopyDecoded(Stream input, string coding, Stream output, long maxOutput, CountingStream wire, CancellationToken token) {
        Stream decoded;
        if (coding == "identity") decoded = input;
        else if (coding == "gzip") decoded = new GZipStream(input, CompressionMode.Decompress, true);
        else if (coding == "br") decoded = new BrotliSharpLib.BrotliStream(input, CompressionMode.Decompress, true);
        else throw new InvalidDataException("Unsupported content coding: " + coding);
        long written = 0;
        try {
            byte[] buffer = new byte[65536];
            int n;
            while (written <= maxOutput && (n = decoded.Read(buffer, 0, buffer.Length)) > 0) {
                token.ThrowIfCancellationRequested();
                output.Write(buffer, 0, n);
                written += n;
            }
        } catch (IOException x) {
            throw new InvalidDataException("Response body could not be decoded", x);
        } finally {
            if (decoded != input) decoded.Dispose();
        }
        return written;
    }
}

/// <summary>
/// A read-only stream over another that counts the bytes read and refuses to read past its limit.
/// </summary>
public sealed class CountingStream : Stream {
    readonly Stream inner;
    readonly long limit;
    public long Count { get; private set; }

    public CountingStream(Stream inner, long limit) { this.inner = inner; this.limit = limit; }

    public override int Read(byte[] buffer, int offset, int count) {
        int n = inner.Read(buffer, offset, count);
        Count += n;
        if (Count > limit) throw new InvalidDataException("Response body exceeds its limit");
        return n;
    }

    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return false; } }
    public override long Length { get { throw new NotSupportedException(); } }
    public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
    public override void SetLength(long value) { throw new NotSupportedException(); }
    public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
}
}
