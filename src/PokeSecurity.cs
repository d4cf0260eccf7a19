/*
 * Decides which addresses the built-in browser may open during Discord OAuth sign-in, hCaptcha
 * challenges and SoundCloud player frames. Almost every check goes through Exact, which requires
 * https, an exact origin, no user info, no fragment and at most 8192 characters. Authorize
 * extracts state and client_id from the consent page; Login and Return must then receive those
 * same values, which binds later pages to the same flow. CaptchaResource and Resource judge
 * subresource requests by method, resource kind and the Origin and Referer values.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;

namespace ZenvaRen {
 internal sealed class SignInFailure : IOException { public SignInFailure(string message):base(message){} }
}

public sealed class Policy {
 public const string Discord="https://discord.com";
 const string MediaFrameHost="w.soundcloud.com";
 readonly ZenvaRen.ServerTarget target;
 public Policy(ZenvaRen.ServerTarget target){this.target=target;}
 /// <summary>
 /// GetLeftPart drops a default port, so an explicit :443 still matches, while any other port
 /// fails.
 /// </summary>
 public static bool Exact(string raw,string origin,out Uri u){return Uri.TryCreate(raw,UriKind.Absolute,out u)&&u.Scheme=="https"&&u.GetLeftPart(UriPartial.Authority)==origin&&u.UserInfo.Length==0&&u.Fragment.Length==0&&!(raw.Length>8192);}
 public bool Authorize(string raw,out string state,out string app){
  state=null;app=null;Uri u;
  if(!Exact(raw,Discord,out u)||u.AbsolutePath!="/oauth2/authorize")return false;
  NameValueCollection q=HttpUtility.ParseQueryString(u.Query);
  // Exactly six parameters are allowed. Scope must be one of two literal values, state must be 32
  // lowercase hex digits with an optional ".j", and client_id must be 17 to 21 digits.
  if(q.Count!=6||q["redirect_uri"]!=target.Callback||q["response_type"]!="code"||q["prompt"]!="consent"||q["scope"]!="identify"&&q["scope"]!="identify guilds.join"||!Regex.IsMatch(q["state"]??"",@"\A[0-9a-f]{32}(?:\.j)?\z")||!Regex.IsMatch(q["client_id"]??"",@"\A[0-9]{17,21}\z"))return false;
  state=q["state"];app=q["client_id"];return true;
 }
 public bool Login(string raw,string state,string app){
  Uri u;
  if(!Exact(raw,Discord,out u)||u.AbsolutePath!="/login")return false;
  NameValueCollection q=HttpUtility.ParseQueryString(u.Query);
  string redirect=q["redirect_to"],foundState,foundApp;
  // The login page passes only with a single redirect_to back to the authorize path, carrying the
  // same state and client_id.
  return q.Count==1&&redirect!=null&&redirect.StartsWith("/oauth2/authorize?",StringComparison.Ordinal)&&Authorize(Discord+redirect,out foundState,out foundApp)&&foundState==state&&foundApp==app;
 }
 public bool Return(string raw,string state){
  Uri u;
  // Fails when no state was captured. The callback must sit on the game server's own origin.
  if(state==null||!Exact(raw,target.Origin,out u)||u.AbsolutePath!="/api/account/discord/callback")return false;
  NameValueCollection q=HttpUtility.ParseQueryString(u.Query);
  // Every key must look like a plain token and appear once. A bare value without "=" gives a null
  // key and is rejected.
  foreach(string key in q.AllKeys)if(key==null||!Regex.IsMatch(key,@"\A[A-Za-z][A-Za-z0-9_.~-]{0,127}\z")||q.GetValues(key).Length!=1)return false;
  // ExactValue matches names case-sensitively, unlike the collection's indexer.
  if(!string.Equals(ExactValue(q,"state"),state,StringComparison.Ordinal))return false;
  string issuer=ExactValue(q,"iss");
  if(issuer!=null&&!string.Equals(issuer,Discord,StringComparison.Ordinal))return false;
  string code=ExactValue(q,"code"),error=ExactValue(q,"error");
  // A code is accepted only alone, with no error fields present. Without a code, only
  // access_denied passes.
  if(code!=null)return error==null&&ExactValue(q,"error_description")==null&&ExactValue(q,"error_uri")==null&&Regex.IsMatch(code,@"\A[A-Za-z0-9_.~-]{1,512}\z");
  return error=="access_denied";
 }
 static string ExactValue(NameValueCollection q,string name){foreach(string key in q.AllKeys)if(string.Equals(key,name,StringComparison.Ordinal))return q[key];return null;}
 public static bool CaptchaFrame(string raw){
  if(raw==null||raw.Length>4096)return false;
  // The fragment is cut off first because Exact rejects any fragment.
  Uri u;string page=raw.Split('#')[0];
  return (Exact(page,"https://newassets.hcaptcha.com",out u)||Exact(page,"https://assets.hcaptcha.com",out u))&&Regex.IsMatch(u.AbsolutePath,@"\A/captcha/v1/[A-Za-z0-9_-]{8,128}/static/hcaptcha\.html\z");
 }
 /// <summary>
 /// Origin headers carry a bare origin, with or without a slash, while a Referer may carry the full
 /// frame address.
 /// </summary>
 static bool FromWidget(string raw){return raw=="https://newassets.hcaptcha.com"||raw=="https://newassets.hcaptcha.com/"||raw=="https://assets.hcaptcha.com"||raw=="https://assets.hcaptcha.com/"||CaptchaFrame(raw);}
 public static bool CaptchaResource(string method,string raw,string kind,string origin,string referer){
  referer=referer??"";Uri u;
  // widget means the request came from the captcha frame; page means it came from Discord's own
  // pages with no Origin, identified by their Referer.
  bool widget=FromWidget(origin)&&(string.IsNullOrEmpty(referer)||FromWidget(referer));
  bool page=origin==Discord||string.IsNullOrEmpty(origin)&&(referer==Discord||referer=="https://discord.com/"||referer.StartsWith("https://discord.com/login?",StringComparison.Ordinal)||referer.StartsWith("https://discord.com/oauth2/authorize?",StringComparison.Ordinal));
  // Any GET document is judged only as a captcha frame.
  if(method=="GET"&&kind=="Document")return CaptchaFrame(raw);
  if(method=="GET"&&Exact(raw,"https://js.hcaptcha.com",out u))return u.AbsolutePath=="/1/api.js"&&kind=="Script"&&(page||widget);
  if(method=="GET"&&(Exact(raw,"https://newassets.hcaptcha.com",out u)||Exact(raw,"https://assets.hcaptcha.com",out u))){
   // Code bundles under /c/ need a widget context and no query.
   if(Regex.IsMatch(u.AbsolutePath,@"\A/c/[A-Za-z0-9_-]{4,64}/[A-Za-z0-9_.-]{1,64}\.(?:js|wasm)\z")&&u.Query.Length==0)return (kind=="Script"||kind=="Fetch"||kind=="XmlHttpRequest"||kind=="Other")&&(widget||FromWidget(referer));
   // Other challenge assets skip the origin test, but any .html path is refused.
   if((kind=="Script"||kind=="Image"||kind=="Font"||kind=="Stylesheet"||kind=="Media"||kind=="Fetch"||kind=="XmlHttpRequest")&&Regex.IsMatch(u.AbsolutePath,@"\A/captcha/v1/[A-Za-z0-9_-]{8,128}/[A-Za-z0-9/_.-]{1,300}\z"))return !u.AbsolutePath.EndsWith(".html",StringComparison.OrdinalIgnoreCase);
   return false;
  }
  if(method=="GET"&&(Exact(raw,"https://imgs.hcaptcha.com",out u)||Exact(raw,"https://imgs3.hcaptcha.com",out u)))return (kind=="Image"||kind=="Fetch"||kind=="XmlHttpRequest"||kind=="Other")&&(widget||FromWidget(referer))&&Regex.IsMatch(u.AbsolutePath,@"\A/[A-Za-z0-9/_.-]{1,400}\z");
  if(!Exact(raw,"https://api.hcaptcha.com",out u)&&!Exact(raw,"https://api2.hcaptcha.com",out u)&&!Exact(raw,"https://hcaptcha.com",out u))return false;
  if(kind!="Fetch"&&kind!="XmlHttpRequest"&&kind!="Other")return false;
  // Site config may be read by GET from either context. POST and OPTIONS are allowed only from the
  // widget.
  if(u.AbsolutePath=="/checksiteconfig")return method=="GET"&&(page||widget)||widget&&(method=="POST"||method=="OPTIONS");
  // The challenge endpoints need a 36-character hex-and-dash id and widget context.
  return widget&&(method=="POST"||method=="OPTIONS")&&Regex.IsMatch(u.AbsolutePath,@"\A/(?:getcaptcha|checkcaptcha)/[a-f0-9-]{36}(?:/[A-Za-z0-9_-]{1,256})?\z");
 }
 public static bool MediaFrame(string raw){
  Uri u;
  // Unlike Exact, any query or fragment is allowed, but the port must be the default and the host
  // is compared in its IDN form.
  if(raw==null||raw.Length>4096||!Uri.TryCreate(raw,UriKind.Absolute,out u)||u.Scheme!="https"||!u.IsDefaultPort||u.UserInfo.Length!=0)return false;
  return u.IdnHost==MediaFrameHost&&u.AbsolutePath.StartsWith("/player/",StringComparison.Ordinal);
 }
 public static bool Resource(string method,string raw){
  Uri u;
  // Discord allows GET and OPTIONS on any path, and POST or PATCH only under /api/.
  if(Exact(raw,Discord,out u))return method=="GET"||method=="OPTIONS"||(method=="POST"||method=="PATCH")&&u.AbsolutePath.StartsWith("/api/",StringComparison.Ordinal);
  // CDN hosts are limited to GET on asset and icon paths.
  if(method=="GET"&&(Exact(raw,"https://cdn.discordapp.com",out u)||Exact(raw,"https://media.discordapp.net",out u)))return u.AbsolutePath.StartsWith("/assets/",StringComparison.Ordinal)||u.AbsolutePath.StartsWith("/icons/",StringComparison.Ordinal)||u.AbsolutePath.StartsWith("/app-icons/",StringComparison.Ordinal);
  return false;
 }
}
