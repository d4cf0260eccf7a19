/*
 * Keeps a per-origin, content-addressed copy of the files listed in a server manifest. CheckAsync
 * fetches the manifest, checks every entry and query variant, saves the raw bytes and swaps in a
 * new lookup table under the gate lock. Match maps an incoming GET URL to one of those entries.
 * EnsureAsync shares one download task per hash, so callers asking for the same file wait on the
 * same work. Downloads run at most four at a time and write to a random .partial file, which is
 * renamed to the hash only after the length and SHA-256 checks pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZenvaRen {
public sealed class ResourceCache : IDisposable {
 /// <summary>
 /// MaxFile is 512 MiB for one entry and MaxTotal is 32 GiB summed over one manifest; CheckCore
 /// enforces both.
 /// </summary>
 const long MaxFile = 512L<<20; const long MaxTotal = 32L<<30;
 readonly string origin, root; readonly HttpClient client;
 readonly ResourceCacheOptions options;
 /// <summary>
 /// Maps each path to its sha256 in the manifest that the last changed fetch replaced.
 /// DownloadAsync uses it to choose a delta base, and it is filled only when options.Delta is set.
 /// </summary>
 readonly Dictionary<string,string> previous = new Dictionary<string,string>(StringComparer.Ordinal);
 /// <summary>
 /// At most four DownloadAsync bodies run at once; the slot is released in its finally, so a failed
 /// download still frees it.
 /// </summary>
 readonly SemaphoreSlim slots = new SemaphoreSlim(4,4);
 readonly Dictionary<string,ResourceEntry> entries = new Dictionary<string,ResourceEntry>(StringComparer.Ordinal);
 /// <summary>
 /// Keyed by content hash, not path, so entries that share a sha256 share one download.
 /// </summary>
 readonly Dictionary<string,Task<string>> pending = new Dictionary<string,Task<string>>(StringComparer.Ordinal);
 /// <summary>
 /// Guards entries, pending, previous, Revision and the counters that concurrent downloads update.
 /// </summary>
 readonly object gate = new object();
 /// <summary>
 /// 16 MiB cap on the manifest's wire body, its decoded body and its JSON length.
 /// </summary>
 const int MaxManifest = 16<<20;
 public Action<string> Progress;
 public long WireBytes { get; private set; }
 public int DeltaApplied { get; private set; }
 public int DeltaFallbacks { get; private set; }
 public long DeltaSavedBytes { get; private set; }
 public bool ManualDecode { get { return options!=null && options.ManualDecode; } }
 public string Revision { get; private set; }
 public long DownloadedBytes { get; private set; }
 public int CacheHits { get; private set; }
 public long ManifestDownloadedBytes { get; private set; }
 public bool ManifestUnchanged { get; private set; }
 public ResourceCache(string origin,string baseDirectory):this(origin,baseDirectory,false){}
 /// <summary>
 /// Redirects, cookies and default credentials are turned off, so each request goes only to the URL
 /// built from origin; the handler itself decompresses gzip and deflate.
 /// </summary>
 public ResourceCache(string origin,string baseDirectory,bool privateStage):this(origin,baseDirectory,new HttpClientHandler { AllowAutoRedirect=false, UseCookies=false, UseDefaultCredentials=false, AutomaticDecompression=System.Net.DecompressionMethods.GZip|System.Net.DecompressionMethods.Deflate },privateStage){}
 public ResourceCache(string origin,string baseDirectory,HttpMessageHandler handler):this(origin,baseDirectory,handler,false){}
 ResourceCache(string origin,string baseDirectory,HttpMessageHandler handler,bool privateStage):this(origin,baseDirectory,handler,privateStage,null){}
 /// <summary>
 /// With ManualDecode the handler does no decompression, because WireDecoding decodes bodies itself
 /// and counts the raw wire bytes.
 /// </summary>
 public ResourceCache(string origin,string baseDirectory,bool privateStage,ResourceCacheOptions options):this(origin,baseDirectory,new HttpClientHandler { AllowAutoRedirect=false, UseCookies=false, UseDefaultCredentials=false, AutomaticDecompression=(options!=null && options.ManualDecode)?System.Net.DecompressionMethods.None:(System.Net.DecompressionMethods.GZip|System.Net.DecompressionMethods.Deflate)},privateStage,options){}
 public ResourceCache(string origin,string baseDirectory,HttpMessageHandler handler,ResourceCacheOptions options):this(origin,baseDirectory,handler,false,options){}
 ResourceCache(string origin,string baseDirectory,HttpMessageHandler handler,bool privateStage,ResourceCacheOptions options){
  // The origin must be exactly scheme plus authority, with no path, query or user info, so later
  // origin+path concatenation can only reach that host. Plain http is accepted only when
  // privateStage is set and the origin is one fixed local value.
  Uri u; if(!Uri.TryCreate(origin,UriKind.Absolute,out u) || ((u.Scheme!="https") && (!privateStage || origin!="http://127.0.0.1:18084")) || u.GetLeftPart(UriPartial.Authority)!=origin || u.UserInfo.Length!=0) throw new ArgumentException("HTTPS origin required");
  // The folder name is the SHA-256 hex of the origin string, so two origins never share stored
  // files.
  this.origin=origin; root=Path.Combine(baseDirectory,"Resources-v1",Hash(System.Text.Encoding.UTF8.GetBytes(origin))); Directory.CreateDirectory(root);
  // The reparse-point check runs after the folder exists, so the whole chain of ancestors is
  // checked.
  CheckDirectories(root); client=new HttpClient(handler){Timeout=TimeSpan.FromMinutes(3)}; this.options=options; if(ManualDecode)client.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Encoding","br, gzip");
 }
 /// <summary>
 /// Takes the static AllowedPath rule first; the options' extra extensions and API prefixes can
 /// only widen it. HTML is never allowed, and neither is JSON under /api/.
 /// </summary>
 public bool Allowed(string path){
  if(AllowedPath(path)) return true;
  if(options==null || (options.ExtraExtensions.Count==0 && options.ExtraApiPrefixes.Count==0)) return false;
  if(path==null || path.Length>1024 || !Regex.IsMatch(path,@"\A/[A-Za-z0-9_./-]+\z") || path.Contains("..") || path.Contains("//") || path.StartsWith("/.",StringComparison.Ordinal)) return false;
  Match m=Regex.Match(path,@"\.([A-Za-z0-9]{1,8})\z"); if(!m.Success) return false;
  // baseExt repeats AllowedPath's extension list, and extra looks up the lowercased extension in
  // ExtraExtensions.
  string ext=m.Groups[1].Value.ToLowerInvariant(); bool baseExt=Regex.IsMatch(path,@"\.(?:js|css|png|jpg|jpeg|webp|avif|svg|ico|woff2?|ttf|otf|eot|glb|vrm|gltf|bin|wasm|ogg|mp3|wav|mid|fbx|task|data)\z",RegexOptions.IgnoreCase); bool extra=options.ExtraExtensions.Contains(ext);
  if(ext=="html" || ext=="htm") return false;
  // Outside /api/, either extension list is enough.
  if(!path.StartsWith("/api/",StringComparison.Ordinal)) return baseExt || extra;
  if(ext=="json") return false;
  // The rest after the prefix must be a single segment with no slash. For example, with the prefix
  // "/api/foo/", "/api/foo/x.glb" passes but "/api/foo/a/x.glb" does not.
  foreach(string prefix in options.ExtraApiPrefixes) if(path.StartsWith(prefix,StringComparison.Ordinal) && Regex.IsMatch(path.Substring(prefix.Length),@"\A[A-Za-z0-9_.-]+\z")) return extra || Regex.IsMatch(path,@"\.(?:glb|vrm|png|jpe?g|webp|bin|fbx)\z");
  // The fixed world folders pass here only for extra extensions; for base extensions AllowedPath
  // has already accepted them.
  return extra && Regex.IsMatch(path,@"\A/api/world/(?:models3d/(?:parts/|emotes/)?|town-assets/)[A-Za-z0-9_.-]+\.[A-Za-z0-9]{1,8}\z");
 }
 /// <summary>
 /// Checks only the shape of a cache key: a path plus an optional query of up to 160 characters.
 /// </summary>
 public static bool AllowedPathShape(string key){ return key!=null && key.Length<=1200 && !key.Contains("..") && !key.Contains("//") && Regex.IsMatch(key,@"\A/[A-Za-z0-9_./-]+(?:\?[A-Za-z0-9_.=&-]{1,160})?\z"); }
 /// <summary>
 /// Checks existence and length but not the hash; any I/O error counts as not stored.
 /// </summary>
 public bool IsStored(ResourceEntry e){ try{ string file=Path.Combine(root,e.sha256); return File.Exists(file) && new FileInfo(file).Length==e.bytes; }catch(Exception){return false;} }
 /// <summary>
 /// The token must be 43 URL-safe characters; Remove runs before Add so the header is replaced, not
 /// given a second value.
 /// </summary>
 public void SetLauncherToken(string token){ if(!Regex.IsMatch(token??"",@"\A[A-Za-z0-9_-]{43}\z")) throw new ArgumentException("Invalid launcher session"); client.DefaultRequestHeaders.Remove("X-ZenvaRen-Launcher"); client.DefaultRequestHeaders.Add("X-ZenvaRen-Launcher",token); }
 static string Hash(byte[] b){ using(var sha=SHA256.Create()) return Hex(sha.ComputeHash(b)); } static string Hex(byte[] b){ return BitConverter.ToString(b).Replace("-","").ToLowerInvariant(); }
 /// <summary>
 /// Walks from dir up to the root, and a reparse point at any level aborts.
 /// </summary>
 static void CheckDirectories(string dir){ for(DirectoryInfo d=new DirectoryInfo(dir); d!=null; d=d.Parent) if((d.Attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("Linked cache directories are forbidden"); }
 /// <summary>
 /// Under /api/ only the fixed world model and asset folders with model or image extensions pass;
 /// elsewhere any base extension passes unless the path starts with "/.".
 /// </summary>
 public static bool AllowedPath(string path){ if(path==null || path.Length>1024 || !Regex.IsMatch(path,@"\A/[A-Za-z0-9_./-]+\z") || path.Contains("..") || path.Contains("//")) return false; if(!Regex.IsMatch(path,@"\.(?:js|css|png|jpg|jpeg|webp|avif|svg|ico|woff2?|ttf|otf|eot|glb|vrm|gltf|bin|wasm|ogg|mp3|wav|mid|fbx|task|data)$",RegexOptions.IgnoreCase)) return false; if(path.StartsWith("/api/",StringComparison.Ordinal)) return Regex.IsMatch(path,@"\A/api/world/(?:models3d/(?:parts/|emotes/)?|town-assets/)[A-Za-z0-9_.-]+\.(?:glb|vrm|png|jpe?g|webp|bin|fbx)\z"); return !path.StartsWith("/.",StringComparison.Ordinal); }
 /// <summary>
 /// When delta and manual decoding are enabled, a delta request is tried first, since only the
 /// ManualDecode path applies patches. An InvalidDataException counts a fallback and the manifest
 /// is fetched in full, and a second decode failure becomes an IOException.
 /// </summary>
 public async Task<bool> CheckAsync(){ if(options==null) return await CheckCore(false); if(!options.Delta || !ManualDecode) return await CheckCore(false); try{return await CheckCore(true);}catch(InvalidDataException){lock(gate)DeltaFallbacks++;} try{return await CheckCore(false);}catch(InvalidDataException e){throw new IOException("Resource manifest could not be decoded",e);} }
 /// <summary>
 /// The 20-second deadline covers the request and the reading of the body.
 /// </summary>
 async Task<bool> CheckCore(bool allowDelta){ using(var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(20))) using(var request=new HttpRequestMessage(HttpMethod.Get,origin+"/.well-known/zenvaren-resources-v1.json")) {
  request.Headers.CacheControl=new System.Net.Http.Headers.CacheControlHeaderValue{NoCache=true};
  // retained holds the previous manifest bytes, and only if the file is not a link and is within
  // the cap. It serves as both the validator and the delta base.
  CheckDirectories(root); string file=Path.Combine(root,"manifest-v1.json"); byte[] retained=null; if(File.Exists(file)){if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked manifest forbidden");if(new FileInfo(file).Length<=MaxManifest)retained=File.ReadAllBytes(file);}
  // The ETag sent is the quoted SHA-256 of the stored bytes, so a 304 means the server holds
  // identical content.
  if(retained!=null)request.Headers.TryAddWithoutValidation("If-None-Match","\""+Hash(retained)+"\"");
  if(retained!=null && allowDelta)request.Headers.TryAddWithoutValidation(DeltaPatch.AcceptHeader,DeltaPatch.Format);
  using(var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,deadline.Token)){
   var body=new byte[0];
   // A 404 empties the table so Match finds nothing; stored files are left on disk.
   if(response.StatusCode==System.Net.HttpStatusCode.NotFound)
   {
    lock(gate)
    {
     entries.Clear();
     Revision=null;
    }
    return false;
   }
   // A 304 reuses retained, and is refused when no validator was sent. Any other reply needs a 200
   // and application/json, unless it is a delta. Patches are applied only on the ManualDecode
   // path, with the unquoted ETag passed to ApplyBytes.
   if(response.StatusCode==System.Net.HttpStatusCode.NotModified){if(retained==null)throw new IOException("Unsolicited manifest validator");body=retained;ManifestUnchanged=true;}else{bool delta=allowDelta&&retained!=null&&DeltaPatch.IsDelta(response);if(response.StatusCode!=System.Net.HttpStatusCode.OK||(response.Content.Headers.ContentType==null||(response.Content.Headers.ContentType.MediaType!="application/json"&&!delta)))throw new IOException("Resource manifest unavailable");if(ManualDecode){var decoded=await WireDecoding.ReadAllAsync(response,MaxManifest,deadline.Token);body=decoded.Body;lock(gate)WireBytes+=decoded.WireBytes;if(delta){string tag=response.Headers.ETag==null?null:response.Headers.ETag.Tag.Trim('"');body=await Task.Run(delegate{return DeltaPatch.ApplyBytes(retained,body,MaxManifest,tag);});lock(gate)DeltaApplied++;}}else body=await ReadBounded(response.Content,MaxManifest,deadline.Token);ManifestDownloadedBytes+=body.Length;ManifestUnchanged=false;}
   // Needs schema 1, at most 60000 resources and a revision of 64 lowercase hex digits;
   // RecursionLimit bounds how deeply the JSON can nest.
   var serializer=new JavaScriptSerializer{MaxJsonLength=MaxManifest,RecursionLimit=12}; var m=serializer.Deserialize<ResourceManifest>(System.Text.Encoding.UTF8.GetString(body)); if(m==null || m.schema!=1 || m.resources==null || m.resources.Length>60000 || !Regex.IsMatch(m.revision??"",@"\A[a-f0-9]{64}\z")) throw new IOException("Invalid resource manifest");
   var table=new Dictionary<string,ResourceEntry>(StringComparer.Ordinal); long total=0;
   // One bad entry rejects the whole manifest, so the table is never partly updated, and checked
   // makes an overflowing total throw. A null queries array means one variant, "". Each query must
   // already be in ParseQuery's canonical form and carry no version key. For example,
   // "tex=512&orig=1" fails because its canonical form is "orig=1&tex=512".
   foreach(var e in m.resources){ if(e==null || !Allowed(e.path) || !Regex.IsMatch(e.sha256??"",@"\A[a-f0-9]{64}\z") || e.bytes<=0 || e.bytes>MaxFile || !Regex.IsMatch(e.contentType??"",@"\A[a-z0-9.+-]+/[a-z0-9.+-]+\z") || (e.version!=null && !Regex.IsMatch(e.version,@"\A[A-Za-z0-9_.-]{1,128}\z"))) throw new IOException("Invalid resource entry"); total=checked(total+e.bytes); if(total>MaxTotal) throw new IOException("Resource limit exceeded"); string[] qs=e.queries??new[]{""}; if(qs.Length==0 || qs.Length>16) throw new IOException("Invalid resource variants"); foreach(string q in qs){ if(q=="delivery=png" && !Regex.IsMatch(e.path,@"\A/api/world/town-assets/[A-Za-z0-9_.-]+\.png\z")) throw new IOException("Invalid PNG delivery resource"); string sem,ver; if(!ParseQuery(q,out sem,out ver) || sem!=q || ver!=null || table.ContainsKey(e.path+"?"+q)) throw new IOException("Invalid resource variant"); table.Add(e.path+"?"+q,e); }}
   // Writes to a temporary file, then replaces or moves it, so a crash never leaves half a
   // manifest; the finally removes the temporary file if it is still there.
   if(!ManifestUnchanged){ string part=Path.Combine(root,Guid.NewGuid().ToString("N")+".partial"); try{File.WriteAllBytes(part,body); if(File.Exists(file))File.Replace(part,file,null); else File.Move(part,file);}finally{if(File.Exists(part))File.Delete(part);} }
   Dictionary<string,string> oldHashes=null;
   // The old manifest is parsed loosely and only to find delta bases; if it fails, there are
   // simply no bases.
   if(options!=null && options.Delta && !ManifestUnchanged && retained!=null)
   {
    try
    {
     ResourceManifest oldManifest=serializer.Deserialize<ResourceManifest>(System.Text.Encoding.UTF8.GetString(retained));
     if(oldManifest!=null && oldManifest.resources!=null)
     {
      oldHashes=new Dictionary<string,string>(StringComparer.Ordinal);
      foreach(ResourceEntry oldEntry in oldManifest.resources) if(oldEntry!=null && oldEntry.path!=null && oldEntry.sha256!=null && Regex.IsMatch(oldEntry.sha256,@"\A[a-f0-9]{64}\z")) oldHashes[oldEntry.path]=oldEntry.sha256;
     }
    }
    catch(Exception){oldHashes=null;}
   }
   // entries and Revision change under one lock, so Match sees either the whole old table or the
   // whole new one.
   lock(gate){ if(oldHashes!=null){previous.Clear();foreach(KeyValuePair<string,string> item in oldHashes) previous[item.Key]=item.Value;} entries.Clear(); foreach(var kv in table) entries.Add(kv.Key,kv.Value); Revision=m.revision; } return true; } }
 }
 /// <summary>
 /// Throws before memory grows past max; the stream is disposed in finally.
 /// </summary>
 static async Task<byte[]> ReadBounded(HttpContent content,int max,CancellationToken token){ Stream s=await content.ReadAsStreamAsync(); try{ using(var ms=new MemoryStream()){ byte[] b=new byte[65536]; int n; while((n=await s.ReadAsync(b,0,b.Length,token))>0){ if(ms.Length+n>max) throw new IOException("Response exceeds limit"); await ms.WriteAsync(b,0,n,token); } return ms.ToArray(); } }finally{s.Dispose();} }
 /// <summary>
 /// Reduces a query to a canonical semantic key and an optional version value. An empty query gives
 /// "" and null.
 /// </summary>
 static bool ParseQuery(string query,out string semantic,out string version)
 {
  semantic="";version=null;if(query.Length==0)return true;
  string orig=null,tex=null,delivery=null;
  foreach(string pair in query.Split('&'))
  {
   // Each pair needs exactly one '=' and a value of 1 to 128 safe characters.
   string[] p=pair.Split('=');if(p.Length!=2||!Regex.IsMatch(p[1],@"\A[A-Za-z0-9_.-]{1,128}\z"))return false;
   switch(p[0])
   {
   case "orig":if(orig!=null||p[1]!="1")return false;orig=p[1];break;
   case "tex":if(tex!=null||!Regex.IsMatch(p[1],@"\A(?:256|512|1024|2048|4096|full|orig)\z"))return false;tex=p[1];break;
   case "delivery":if(delivery!=null||p[1]!="png")return false;delivery=p[1];break;
   // v, t, hash and build all fill the one version slot, so only one of them may appear.
   case "v":case "t":case "hash":case "build":if(version!=null)return false;version=p[1];break;
   default:return false;
   }
  }
  if(delivery!=null)
  {
   // delivery=png cannot be combined with orig or tex.
   if(orig!=null||tex!=null)return false;semantic="delivery=png";return true;
  }
  // Always orders orig before tex. For example, "tex=512&orig=1&v=abc" gives semantic
  // "orig=1&tex=512" and version "abc".
  semantic=(orig==null?"":"orig=1")+(orig!=null&&tex!=null?"&":"")+(tex==null?"":"tex="+tex);return true;
 }
 /// <summary>
 /// Matches only GETs on this origin with no user info or fragment. The key is
 /// AbsolutePath+"?"+semantic. A version value, when present, must equal either the entry's version
 /// or its sha256.
 /// </summary>
 public ResourceEntry Match(string method,string raw){ if(method!="GET") return null; Uri u; if(!Uri.TryCreate(raw,UriKind.Absolute,out u) || u.GetLeftPart(UriPartial.Authority)!=origin || u.UserInfo.Length!=0 || u.Fragment.Length!=0) return null; string semantic,version; if(!ParseQuery(u.Query.TrimStart('?'),out semantic,out version)) return null; ResourceEntry e; lock(gate){ if(!entries.TryGetValue(u.AbsolutePath+"?"+semantic,out e)) return null; if(version!=null && version!=e.version && version!=e.sha256) return null; } return e; }
 /// <summary>
 /// Returns the task that is running or has succeeded; a faulted or cancelled task is dropped, so
 /// the next call retries.
 /// </summary>
 public Task<string> EnsureAsync(ResourceEntry entry){ lock(gate){ Task<string> p; if(pending.TryGetValue(entry.sha256,out p)){ if(!p.IsFaulted && !p.IsCanceled) return p; pending.Remove(entry.sha256); } p=DownloadAsync(entry); pending.Add(entry.sha256,p); return p; } }
 /// <summary>
 /// Waits for a slot first. A valid existing file counts as a cache hit, and an invalid one is
 /// deleted. With ManualDecode, the previous hash for the same path is used as a delta base if it
 /// differs and its file exists; a failed patch falls back to a full fetch. Otherwise the body is
 /// streamed and stops as soon as it passes e.bytes.
 /// </summary>
 async Task<string> DownloadAsync(ResourceEntry e){ await slots.WaitAsync(); string part=null; try{ CheckDirectories(root); string final=Path.Combine(root,e.sha256); if(File.Exists(final)){ if((File.GetAttributes(final)&FileAttributes.ReparsePoint)!=0) throw new IOException("Linked cache object forbidden"); if(await Valid(final,e)) {lock(gate)CacheHits++; return final;} File.Delete(final);} if(Progress!=null)Progress("Downloading game resources..."); part=Path.Combine(root,Guid.NewGuid().ToString("N")+".partial"); string query=e.queries!=null && e.queries[0].Length>0 ? "?"+e.queries[0] : ""; if(ManualDecode){ string baseSha=null; if(options.Delta){lock(gate)previous.TryGetValue(e.path,out baseSha); if(baseSha==e.sha256 || (baseSha!=null && !File.Exists(Path.Combine(root,baseSha))))baseSha=null;} bool applied=false; if(baseSha!=null){ try{ await FetchDecoded(e,origin+e.path+query,part,baseSha); applied=true;}catch(InvalidDataException){lock(gate)DeltaFallbacks++; if(File.Exists(part))File.Delete(part);} } if(!applied) await FetchDecoded(e,origin+e.path+query,part,null); } else using(var response=await client.GetAsync(origin+e.path+query,HttpCompletionOption.ResponseHeadersRead)) { if(response.StatusCode!=System.Net.HttpStatusCode.OK) throw new IOException("Resource download failed"); using(Stream input=await response.Content.ReadAsStreamAsync()) using(var output=new FileStream(part,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)){ byte[] b=new byte[65536]; long got=0; int n; using(var deadline=new CancellationTokenSource(TimeSpan.FromMinutes(3))) while((n=await input.ReadAsync(b,0,b.Length,deadline.Token))>0){ got+=n; if(got>e.bytes)throw new IOException("Resource size mismatch"); await output.WriteAsync(b,0,n,deadline.Token);} output.Flush(true); if(got!=e.bytes)throw new IOException("Truncated resource"); } }
  // The full length and hash check runs whichever way the file was fetched.
  if(!await Valid(part,e)) throw new IOException("Resource checksum mismatch");
  // The move fails when another process has already created final; that file is kept only if it is
  // valid. part is cleared so finally cannot delete the moved file.
  bool parallel=false; try{File.Move(part,final);}catch(IOException){parallel=true;} if(parallel){ if(File.Exists(final) && await Valid(final,e)) File.Delete(part); else throw new IOException("Concurrent cache object mismatch"); } part=null; lock(gate)DownloadedBytes+=e.bytes; return final; }
 finally{ if(part!=null && File.Exists(part)) File.Delete(part); slots.Release(); } }
 /// <summary>
 /// Writes the decoded body, or the result of the patch, into temporary; the caller checks the
 /// hash.
 /// </summary>
 async Task FetchDecoded(ResourceEntry e,string url,string temporary,string baseSha)
 {
  using(var request=new HttpRequestMessage(HttpMethod.Get,url))
  {
   if(baseSha!=null)
   {
    request.Headers.TryAddWithoutValidation(DeltaPatch.AcceptHeader,DeltaPatch.Format);
    request.Headers.TryAddWithoutValidation(DeltaPatch.HaveHeader,baseSha);
   }
   using(var deadline=new CancellationTokenSource(TimeSpan.FromMinutes(3)))
   using(var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,deadline.Token))
   {
    if(response.StatusCode!=System.Net.HttpStatusCode.OK)throw new IOException("Resource download failed");
    // Disposing the response when the deadline passes ends blocking reads inside Task.Run that may
    // not see the token.
    using(deadline.Token.Register(delegate{try{response.Dispose();}catch(Exception){}}))
    {
     if(baseSha!=null && DeltaPatch.IsDelta(response))
     {
      // The patch may be up to the entry size plus 1 MiB, capped at 64 MiB. For example, a 10 MiB
      // entry allows 11 MiB, and a 100 MiB entry allows 64 MiB.
      int ceiling=(int)Math.Min(e.bytes+1048576,67108864);
      DecodedBody patch=await WireDecoding.ReadAllAsync(response,ceiling,deadline.Token);
      lock(gate)WireBytes+=patch.WireBytes;
      string baseFile=Path.Combine(root,baseSha);
      await Task.Run(delegate{DeltaPatch.ApplyFile(baseFile,baseSha,patch.Body,temporary,e.bytes,e.sha256);});
      // Bytes saved are the full size minus the patch's wire bytes, and never below zero.
      lock(gate){DeltaApplied++;DeltaSavedBytes+=Math.Max(0,e.bytes-patch.WireBytes);}
      return;
     }
     string coding=WireDecoding.Coding(response);
     using(Stream input=await response.Content.ReadAsStreamAsync())
     {
      // counter.Count later gives the raw wire bytes. The limit passed is twice the entry size
      // plus 1 MiB, which is 3 MiB for a 1 MiB file.
      var counter=new CountingStream(input,e.bytes*2+1048576);
      long count=await Task.Run<long>(delegate{
       using(counter)
       using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,false))
       {
        // Returns the number of decoded bytes written, which is compared with e.bytes below.
        long c=WireDecoding.CopyDecoded(counter,coding,output,e.bytes,counter,deadline.Token);
        output.Flush(true);return c;
       }
      });
      lock(gate)WireBytes+=counter.Count;
      if(count!=e.bytes)throw new IOException("Truncated resource");
     }
    }
   }
  }
 }
 /// <summary>
 /// The length is compared first so a wrong size is never hashed; the hash runs on the thread pool.
 /// </summary>
 static Task<bool> Valid(string file,ResourceEntry e){ return Task.Run(delegate{ FileInfo i=new FileInfo(file); if(i.Length!=e.bytes)return false; using(FileStream s=File.OpenRead(file))using(var sha=SHA256.Create())return Hex(sha.ComputeHash(s))==e.sha256; }); }
 public void Dispose(){ client.Dispose(); }
}
}
