/*
 * Applies delta-v1 patches, made of an 88-byte header followed by a stream of copy, insert and end
 * ops. Read parses and checks the header, and Walk validates every op against the declared lengths
 * before calling a copy or insert callback in order. ApplyBytes and ApplyFile supply callbacks
 * that build the result in memory or in a new file. Both verify the base's SHA-256 before applying
 * and the result's SHA-256 afterwards.
 */
using System; using System.IO; using System.Net.Http; using System.Security.Cryptography;

namespace ZenvaRen {
 public static class DeltaPatch {
  public const string Format="delta-v1";
  public const string MediaType="application/vnd.zenvaren.delta-v1";
  public const string AcceptHeader="X-ZenvaRen-Delta-Accept";
  public const string HaveHeader="X-ZenvaRen-Delta-Have";
  /// <summary>
  /// The layout is a 4-byte magic, the base length at 4, the result length at 12, the base SHA-256
  /// at 20, the result SHA-256 at 52, and zero bytes at 84 to 87.
  /// </summary>
  const int HeaderBytes=88;
  public static bool IsDelta(HttpResponseMessage response){return response!=null&&response.Content!=null&&response.Content.Headers.ContentType!=null&&string.Equals(response.Content.Headers.ContentType.MediaType,MediaType,StringComparison.OrdinalIgnoreCase);}
  static string Hex(byte[] bytes,int offset,int count){return BitConverter.ToString(bytes,offset,count).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Lengths above long.MaxValue are rejected so they can be compared as long.
  /// </summary>
  static long U64(byte[] bytes,int offset){ulong value=BitConverter.ToUInt64(bytes,offset);if(value>(ulong)long.MaxValue)throw new InvalidDataException("Delta length");return (long)value;}
  /// <summary>
  /// Base-128 varint, low group first, where the high bit means more bytes follow, up to 9 bytes.
  /// For example, 0xAC 0x02 gives 44 | (2&lt;&lt;7) = 300.
  /// </summary>
  static long Varint(byte[] patch,ref int i){ulong value=0;int shift=0;for(int n=0;n<9;n++){if(i>=patch.Length)throw new InvalidDataException("Delta truncated");byte b=patch[i++];value|=(ulong)(b&127)<<shift;if((b&128)==0){if(value>(ulong)long.MaxValue)throw new InvalidDataException("Delta varint");return (long)value;}shift+=7;}throw new InvalidDataException("Delta varint");}
  static Header Read(byte[] patch){
   // At least one byte must follow the header, because an END op is required.
   if(patch==null||patch.Length<HeaderBytes+1||patch[0]!='P'||patch[1]!='W'||patch[2]!='D'||patch[3]!='1')throw new InvalidDataException("Not a delta-v1 patch");
   if(patch[84]!=0||patch[85]!=0||patch[86]!=0||patch[87]!=0)throw new InvalidDataException("Delta reserved bytes");
   return new Header{BaseLength=U64(patch,4),ResultLength=U64(patch,12),BaseSha=Hex(patch,20,32),ResultSha=Hex(patch,52,32)};
  }
  /// <summary>
  /// Op 0 is END and must be the final byte. Op 1 copies offset and length from the base, and op 2
  /// inserts the length literal bytes that follow it. Capping each op at ResultLength minus written
  /// means the callbacks never overrun the output.
  /// </summary>
  static void Walk(byte[] patch,Header h,Action<long,long> copy,Action<int,int> insert){
   int i=HeaderBytes;long written=0;
   while(true){
    if(i>=patch.Length)throw new InvalidDataException("Delta has no END");
    byte op=patch[i++];
    if(op==0){if(i!=patch.Length)throw new InvalidDataException("Delta trailing bytes");break;}
    // The bounds are written as subtractions so they cannot overflow. With a 100-byte base, offset
    // 90 and length 10 pass, but length 11 fails.
    if(op==1){long offset=Varint(patch,ref i);long length=Varint(patch,ref i);if(length<=0||offset<0||offset>h.BaseLength||length>h.BaseLength-offset||length>h.ResultLength-written)throw new InvalidDataException("Delta copy out of range");copy(offset,length);written+=length;}
    else if(op==2){long length=Varint(patch,ref i);if(length<=0||length>patch.Length-i||length>h.ResultLength-written)throw new InvalidDataException("Delta insert out of range");insert(i,(int)length);i+=(int)length;written+=length;}
    else throw new InvalidDataException("Delta op");
   }
   // Ops cannot overshoot, but together they must fill the result exactly.
   if(written!=h.ResultLength)throw new InvalidDataException("Delta result length");
  }
  public static byte[] ApplyBytes(byte[] baseBytes,byte[] patch,int maxResult,string expectedSha){
   Header h=Read(patch);
   // Checked before allocating. This also keeps the int casts in the callbacks in range.
   if(h.ResultLength>maxResult)throw new InvalidDataException("Delta result too large");
   if(baseBytes==null||baseBytes.Length!=h.BaseLength)throw new InvalidDataException("Delta base length");
   using(var sha=SHA256.Create())if(Hex(sha.ComputeHash(baseBytes),0,32)!=h.BaseSha)throw new InvalidDataException("Delta base mismatch");
   // A null expectedSha skips this check. The header hex is lowercase, so the comparison ignores
   // case.
   if(expectedSha!=null&&!string.Equals(expectedSha,h.ResultSha,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Delta target mismatch");
   var output=new byte[h.ResultLength];int at=0;
   // Both callbacks advance the shared at index in op order.
   Walk(patch,h,(offset,length)=>{Buffer.BlockCopy(baseBytes,(int)offset,output,at,(int)length);at+=(int)length;},(offset,length)=>{Buffer.BlockCopy(patch,offset,output,at,length);at+=length;});
   using(var sha=SHA256.Create())if(Hex(sha.ComputeHash(output),0,32)!=h.ResultSha)throw new InvalidDataException("Delta result mismatch");
   return output;
  }
  public static void ApplyFile(string baseFile,string baseSha,byte[] patch,string outputFile,long expectedLength,string expectedSha){
   Header h=Read(patch);
   // These comparisons are ordinal, so baseSha and expectedSha must be lowercase hex to match.
   if(h.BaseSha!=baseSha||h.ResultSha!=expectedSha||h.ResultLength!=expectedLength)throw new InvalidDataException("Delta does not match the requested objects");
   using(var input=new FileStream(baseFile,FileMode.Open,FileAccess.Read,FileShare.Read,65536,false)){
    if(input.Length!=h.BaseLength)throw new InvalidDataException("Delta base length");
    // Hashing leaves the stream at its end, which is harmless because the copy callback sets
    // Position before every read.
    using(var check=SHA256.Create())if(Hex(check.ComputeHash(input),0,32)!=h.BaseSha)throw new InvalidDataException("Delta base mismatch");
    // CreateNew throws if outputFile already exists.
    using(var output=new FileStream(outputFile,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,false))
    using(var sha=SHA256.Create()){
     var buffer=new byte[65536];
     // The hash is fed exactly the bytes written, in order, so the whole result is never read
     // back.
     Walk(patch,h,(offset,length)=>{input.Position=offset;long left=length;while(left>0){int read=input.Read(buffer,0,(int)Math.Min(buffer.Length,left));if(read<=0)throw new InvalidDataException("Delta base read");output.Write(buffer,0,read);sha.TransformBlock(buffer,0,read,null,0);left-=read;}},(offset,length)=>{output.Write(patch,offset,length);sha.TransformBlock(patch,offset,length,null,0);});
     sha.TransformFinalBlock(new byte[0],0,0);
     // The result hash is compared only after every byte has been written and flushed to disk.
     output.Flush(true);
     if(Hex(sha.Hash,0,32)!=h.ResultSha)throw new InvalidDataException("Delta result mismatch");
    }
   }
  }
  sealed class Header{public long BaseLength;public long ResultLength;public string BaseSha;public string ResultSha;}
 }
}
