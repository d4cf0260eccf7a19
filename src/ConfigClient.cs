/*
 * Fetches the launcher configuration from a fixed well-known path on a single origin and keeps the
 * latest accepted copy in Current, which starts as LauncherConfig.Fallback. Each RefreshAsync
 * sends a GET, conditional on the stored ETag, then checks the status, the media type, a
 * size-capped body and, when trust keys exist, a signature header before parsing. Set records the
 * config, tag and outcome string together. On an initial fetch every failure installs the
 * fallback; on later refreshes transient failures keep the current config. SetLauncherToken
 * changes default headers shared by every later request.
 */
using System; using System.Collections.Generic; using System.IO; using System.Net; using System.Net.Http; using System.Net.Http.Headers; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks;

namespace ZenvaRen {
 public sealed class ConfigClient : IDisposable {
  readonly string origin;
  readonly HttpClient client;
  readonly string[] trusted;
  /// <summary>
  /// Sent as If-None-Match only while Current is a parsed config. It is cleared whenever the
  /// fallback is stored, so a 304 can never keep the fallback.
  /// </summary>
  string etag;
  public LauncherConfig Current{get;private set;}
  public long WireBytes{get;private set;}
  public int Requests{get;private set;}
  public string LastOutcome{get;private set;}
  public ConfigClient(string origin):this(origin,new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,UseDefaultCredentials=false,AutomaticDecompression=DecompressionMethods.None},TrustAnchors.Keys){}
  /// <summary>
  /// GetLeftPart(Authority) has no path or trailing slash, so an origin with either fails this
  /// equality and throws. A null trusted list becomes empty, which turns signature checking off.
  /// </summary>
  public ConfigClient(string origin,HttpMessageHandler handler,string[] trusted){Uri parsed;if(!Uri.TryCreate(origin,UriKind.Absolute,out parsed)||parsed.GetLeftPart(UriPartial.Authority)!=origin||parsed.UserInfo.Length!=0)throw new ArgumentException("origin");this.origin=origin;this.trusted=trusted??new string[0];client=new HttpClient(handler);client.Timeout=TimeSpan.FromSeconds(15);Current=LauncherConfig.Fallback;LastOutcome="not-fetched";}
  /// <summary>
  /// Remove before Add keeps a single header value when the token is replaced.
  /// </summary>
  public void SetLauncherToken(string token){if(!Regex.IsMatch(token??"",@"\A[A-Za-z0-9_-]{43}\z"))throw new ArgumentException("Invalid launcher session");client.DefaultRequestHeaders.Remove("X-ZenvaRen-Launcher");client.DefaultRequestHeaders.Add("X-ZenvaRen-Launcher",token);}
  public async Task<LauncherConfig> RefreshAsync(bool initial,LocalPolicy local){
   if(local==null)local=LocalPolicy.None;
   // Safe mode skips the network and also drops the tag, so the next fetch is unconditional.
   if(local.SafeMode){etag=null;Current=LauncherConfig.Fallback;LastOutcome="local-safe-mode";return Current;}
   try{
    using(var cancel=new CancellationTokenSource(TimeSpan.FromSeconds(initial?6:15)))
    using(var request=new HttpRequestMessage(HttpMethod.Get,origin+LauncherInfo.ConfigPath)){
     request.Headers.TryAddWithoutValidation("Accept","application/json");
     request.Headers.TryAddWithoutValidation("Accept-Encoding","gzip");
     request.Headers.TryAddWithoutValidation("X-ZenvaRen-Launcher-Version",LauncherInfo.Version);
     request.Headers.TryAddWithoutValidation("X-ZenvaRen-Launcher-Capabilities",LauncherInfo.CapabilityHeader());
     // A 304 counts only if a tag was sent. Without one it reaches the status-not-200 branch and
     // yields the fallback.
     if(etag!=null&&!Current.IsFallback)request.Headers.TryAddWithoutValidation("If-None-Match",etag);
     Requests+=1;
     using(var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancel.Token).ConfigureAwait(false)){
      int status=(int)response.StatusCode;
      if(status==304&&etag!=null&&!Current.IsFallback){LastOutcome="304";return Current;}
      // On a refresh, 5xx, 408, 429, 401 and 403 keep Current: 503 gives "transient-503". On an
      // initial fetch, 503 gives the fallback with "status-503", and 401/403 fall through to the
      // next line.
      if(status>=500||status==408||status==429||!initial&&(status==401||status==403)){if(!initial){LastOutcome="transient-"+status;return Current;}return Set(LauncherConfig.Fallback,null,"status-"+status);}
      if(status!=200)return Set(LauncherConfig.Fallback,null,"status-"+status);
      MediaTypeHeaderValue type=response.Content.Headers.ContentType;
      if(type==null||type.MediaType!="application/json")return Set(LauncherConfig.Fallback,null,"content-type");
      DecodedBody body=await WireDecoding.ReadAllAsync(response,LauncherInfo.MaxConfigBytes,cancel.Token).ConfigureAwait(false);
      WireBytes+=body.WireBytes;
      // Only the first signature value is checked. A missing header passes null.
      if(trusted.Length!=0){string signature=null;IEnumerable<string> values;if(response.Headers.TryGetValues(TrustAnchors.SignatureHeader,out values))foreach(string value in values){signature=value;break;}if(!TrustAnchors.VerifyBase64(body.Body,signature,trusted))return Set(LauncherConfig.Fallback,null,"signature");}
      LauncherConfig config=LauncherConfig.Parse(body.Body,local);
      string tag=response.Headers.ETag!=null?response.Headers.ETag.ToString():null;
      // Over-long tags are dropped rather than echoed back later.
      if(tag!=null&&tag.Length>200)tag=null;
      // A parse that yields the fallback stores no tag and reports its Reason.
      return Set(config,config.IsFallback?null:tag,config.IsFallback?"invalid-"+config.Reason:"200");
     }
    }
   }catch(Exception x){
    if(x is OutOfMemoryException)throw;
    // InvalidDataException always installs the fallback. Other errors on a refresh keep the
    // current config.
    if(!initial&&!(x is InvalidDataException)){LastOutcome="transient-error";return Current;}
    return Set(LauncherConfig.Fallback,null,"error");
   }
  }
  LauncherConfig Set(LauncherConfig config,string tag,string outcome){Current=config;etag=tag;LastOutcome=outcome;return config;}
  public void Dispose(){client.Dispose();}
 }
}
