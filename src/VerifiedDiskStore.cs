/*
 * Keeps response bodies on disk as files named by their SHA-256 hex, with a JSON index that maps
 * each key to one such object along with its URL, ETag, headers and last-use ticks. Offer checks
 * the body against its claimed hash, writes the object through a temporary file, records the
 * entry, evicts least recently used entries and saves the index. Find rehashes the file on every
 * read and drops entries whose file is missing, linked or altered. One lock guards the in-memory
 * index, and several keys may share one object file when their bodies are equal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ZenvaRen
{
public sealed class VerifiedDiskStore : ILocalContentSource
{
    /// <summary>
    /// Per-origin folder: the origin is hashed, so each game server gets its own objects directory
    /// and index.
    /// </summary>
    private readonly string root;
    private readonly string objects;
    private readonly string indexFile;
    /// <summary>
    /// Keys are compared ordinally, and every read or write of this map happens under gate.
    /// </summary>
    private readonly Dictionary<string, IndexEntry> index =
        new Dictionary<string, IndexEntry>(StringComparer.Ordinal);
    private readonly object gate = new object();
    /// <summary>
    /// Limit on the summed size of distinct objects; Offer also refuses any single body larger than
    /// this.
    /// </summary>
    public long MaxBytes = 256L * 1024 * 1024;
    public int Count { get { lock (gate) return index.Count; } }
    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate it while other threads change
    /// the index.
    /// </summary>
    public string[] Keys() { lock (gate) { string[] keys = new string[index.Count]; int offset = 0; foreach (string key in index.Keys) keys[offset++] = key; return keys; } }

    public VerifiedDiskStore(string origin, string baseDirectory)
    {
        root = Path.Combine(baseDirectory, "VerifiedStore-v1",
            ContentKeys.Sha256Hex(origin));
        objects = Path.Combine(root, "objects");
        indexFile = Path.Combine(root, "index-v1.json");
        Directory.CreateDirectory(objects);
        // Runs before the index is loaded, so a linked root or ancestor stops construction with an
        // IOException.
        NoLinks(root);
        // Any failure while reading or parsing leaves an empty index rather than a partly loaded
        // one.
        try
        {
            // An index file larger than 64 MiB is ignored and the store starts empty.
            if (File.Exists(indexFile) && new FileInfo(indexFile).Length <= 64L * 1024 * 1024)
            {
                JavaScriptSerializer json = new JavaScriptSerializer();
                json.MaxJsonLength = 64 * 1024 * 1024;
                Dictionary<string, IndexEntry> loaded = json.Deserialize
                    <Dictionary<string, IndexEntry>>(File.ReadAllText(indexFile, Encoding.UTF8));
                if (loaded != null) foreach (KeyValuePair<string, IndexEntry> kv in loaded)
                {
                    // Entries without a 64-character lowercase hex hash, or with keys longer than
                    // 4200 characters, are dropped; the hash becomes a file name, so this keeps
                    // object paths inside objects.
                    if (kv.Value != null && kv.Value.sha != null &&
                    Regex.IsMatch(kv.Value.sha, @"\A[a-f0-9]{64}\z") && kv.Key.Length <= 4200)
                    index[kv.Key] = kv.Value;
                }
            }
        }
        catch (Exception) { index.Clear(); }
    }

    /// <summary>
    /// Walks from dir up through every parent to the drive root and throws if any existing one is a
    /// reparse point, such as a junction or symbolic link.
    /// </summary>
    private static void NoLinks(string dir)
    {
        for (DirectoryInfo info = new DirectoryInfo(dir); info != null;
            info = info.Parent)
            if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked store directories are forbidden");
    }

    /// <summary>
    /// Returns null for unknown keys and for files that are missing, linked, the wrong size or the
    /// wrong hash; those last cases also remove the key, and a mismatched file is deleted. The file
    /// is read outside the lock.
    /// </summary>
    public StoredResponse Find(string key)
    {
        IndexEntry entry;
        lock (gate)
        {
            if (!index.TryGetValue(key, out entry)) return null;
        }
        string file = Path.Combine(objects, entry.sha);
        try
        {
            if (!File.Exists(file) || (File.GetAttributes(file) &
                FileAttributes.ReparsePoint) != 0)
            {
                Remove(key);
                return null;
            }
            byte[] body = File.ReadAllBytes(file);
            if (body.Length != entry.bytes || ContentKeys.Sha256Hex(body) != entry.sha)
            {
                File.Delete(file);
                Remove(key);
                return null;
            }
            StoredResponse response = new StoredResponse();
            response.Key = key; response.Url = entry.url; response.Kind = "verified";
            response.ETag = entry.etag; response.Sha256 = entry.sha;
            response.Immutable = entry.immutable; response.Body = body;
            if (entry.headers != null) foreach (string[] h in entry.headers)
                if (h != null && h.Length == 2) response.Headers.Add(h[0], h[1]);
            // Refreshes the last-use time, so Evict treats this key as recently used.
            lock (gate) entry.used = DateTime.UtcNow.Ticks;
            return response;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public void Offer(StoredResponse r)
    {
        if (r == null || r.Body == null || r.Sha256 == null ||
            r.Body.LongLength > MaxBytes) return;
        // The body must hash to the claimed value before it may be stored under that name.
        if (ContentKeys.Sha256Hex(r.Body) != r.Sha256) return;
        try
        {
            NoLinks(root);
            string file = Path.Combine(objects, r.Sha256);
            lock (gate)
            {
                // Equal bodies share one object, so an existing file is reused. New data goes
                // first to a uniquely named .partial file, so a half-written object never appears
                // under its hash name.
                if (!File.Exists(file))
                {
                    string partial = Path.Combine(objects,
                        Guid.NewGuid().ToString("N") + ".partial");
                    try
                    {
                        File.WriteAllBytes(partial, r.Body);
                        try { File.Move(partial, file); }
                        catch (IOException) { /* concurrent equal payload */ }
                    }
                    finally { if (File.Exists(partial)) File.Delete(partial); }
                }
                IndexEntry entry = new IndexEntry();
                entry.url = r.Url; entry.sha = r.Sha256; entry.etag = r.ETag;
                entry.immutable = r.Immutable; entry.bytes = r.Body.Length;
                entry.used = DateTime.UtcNow.Ticks;
                entry.headers = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(r.Headers, delegate(KeyValuePair<string, string> h)
                    { return new string[] { h.Key, h.Value }; }));
                // Replacing a key drops its old entry; Collect, run inside Evict, deletes the old
                // object file if no other key still refers to it.
                index[r.Key] = entry;
                Evict();
                Save();
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public void Remove(string key)
    {
        lock (gate) if (index.Remove(key)) { Collect(); Save(); }
    }

    /// <summary>
    /// Adds bytes once per distinct hash, because keys with equal bodies share one file: two keys
    /// pointing at one 100-byte object count as 100.
    /// </summary>
    private long Total()
    {
        HashSet<string> seen = new HashSet<string>(); long total = 0;
        foreach (IndexEntry e in index.Values)
            if (seen.Add(e.sha)) total += e.bytes;
        return total;
    }

    private void Evict()
    {
        // Removes the entry with the smallest used ticks, one per pass, until distinct bytes fit
        // MaxBytes and at most 20000 keys remain; each pass sorts the whole index again. Example:
        // with MaxBytes 300 and objects of 200, 150 and 100 bytes used in that order, the 200-byte
        // one goes first, leaving 250.
        while (index.Count > 0 && (Total() > MaxBytes || index.Count > 20000))
        {
            KeyValuePair<string, IndexEntry> old = System.Linq.Enumerable.First(
                System.Linq.Enumerable.OrderBy(index, delegate(KeyValuePair<string, IndexEntry> p)
                { return p.Value.used; }));
            index.Remove(old.Key);
        }
        Collect();
    }

    /// <summary>
    /// Deletes object files whose hash name no key refers to. Only 64-hex names are touched, so
    /// .partial files are left alone. Callers hold gate.
    /// </summary>
    private void Collect()
    {
        try
        {
            HashSet<string> live = new HashSet<string>(
                System.Linq.Enumerable.Select(index.Values, (IndexEntry v) => v.sha));
            foreach (string file in Directory.GetFiles(objects))
            {
                string name = Path.GetFileName(file);
                if (Regex.IsMatch(name, @"\A[a-f0-9]{64}\z") && !live.Contains(name))
                    File.Delete(file);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Writes the index to a uniquely named temporary file and swaps it in with File.Replace or
    /// File.Move, so the index file is never written in place. Write failures are swallowed, and
    /// the in-memory index stays as it is until the next save.
    /// </summary>
    private void Save()
    {
        string partial = indexFile + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            json.MaxJsonLength = int.MaxValue;
            File.WriteAllText(partial, json.Serialize(index), new UTF8Encoding(false));
            if (File.Exists(indexFile)) File.Replace(partial, indexFile, null);
            else File.Move(partial, indexFile);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (InvalidOperationException) { }
        catch (ArgumentException) { }
        finally { try { if (File.Exists(partial)) File.Delete(partial); } catch (Exception) { } }
    }

    /// <summary>
    /// Serialized form of one index entry: the property names are the keys written to
    /// index-v1.json, and used holds UTC ticks.
    /// </summary>
    private sealed class IndexEntry
    {
        public string url { get; set; }
        public string sha { get; set; }
        public string etag { get; set; }
        public bool immutable { get; set; }
        public long bytes { get; set; }
        public long used { get; set; }
        public string[][] headers { get; set; }
    }
}
}
