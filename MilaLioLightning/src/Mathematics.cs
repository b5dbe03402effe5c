/*
 * Pure helpers for the lightning feature. They test whether a point is inside a tree's vertical
 * transfer cylinder, shape the bolt and light fade, synthesize a thunder clip, and check that
 * loaded trees are numbered consecutively. They also serialize the shared storm state. Encode
 * builds a deflated binary snapshot, and Room wraps it as a prefixed base64 string. Packet and
 * Decode reverse those steps. Candidate then decides whether a decoded snapshot should replace the
 * current one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace MilaLioLightning {
 public static class TransferField {
  /// <summary>
  /// Squared distance in the horizontal plane only; height is ignored and no square root is taken.
  /// </summary>
  public static double HorizontalSquared(double x,double z,double treeX,double treeZ){double dx=x-treeX,dz=z-treeZ;return dx*dx+dz*dz;}
  /// <summary>
  /// Any non-finite input, a non-positive radius or top below bottom yields false. Example: a tree
  /// at (0, 0) with radius 2 contains x = 1, z = 1, because 2 ≤ 4.
  /// </summary>
  public static bool Contains(double x,double y,double z,double treeX,double treeZ,double bottom,double top,double radius){return StormModel.Finite(x)&&StormModel.Finite(y)&&StormModel.Finite(z)&&StormModel.Finite(treeX)&&StormModel.Finite(treeZ)&&StormModel.Finite(bottom)&&StormModel.Finite(top)&&StormModel.Finite(radius)&&radius>0&&top>=bottom&&y>=bottom&&y<=top&&HorizontalSquared(x,z,treeX,treeZ)<=radius*radius;}}
 public static class StormPresentation {
  public const float Duration=3.2f;
  static double Clamp(double x){return Math.Max(0,Math.Min(1,x));}
  /// <summary>
  /// Alpha is the product of three terms. A fade reaches zero over the last 0.8 s, a flash decays
  /// from 1 toward 0.55, and a flicker swings within 0.8 to 1 unless flashes are reduced. Example:
  /// at age 0 this gives 1 × 1 × 0.9 = 0.9, or 1 when reduced. At age 2.8, the fade alone is 0.5.
  /// </summary>
  public static float BoltAlpha(double age,bool reducedFlashes){if(age<0||age>=Duration)return 0;double fade=Clamp((Duration-age)/.8);double flash=.55+.45*Math.Exp(-age*1.4);double flicker=reducedFlashes?1:.9+.1*Math.Sin(age*22);return (float)(fade*flash*flicker);}
  /// <summary>
  /// A fast-decaying boost on top of a 0.55 floor, scaled by the steady alpha. At age 0 this is
  /// 4.15.
  /// </summary>
  public static float LightStrength(double age){return age<0||age>=Duration?0:(float)((3.6*Math.Exp(-age*3)+.55)*BoltAlpha(age,true));}
  /// <summary>
  /// The rate must be 8000 to 96000. Example: 48000 gives ceil(3.2 × 48000) = 153600 samples. The
  /// fixed seed makes every call return the same clip.
  /// </summary>
  public static float[] Thunder(int rate){if(rate<8000||rate>96000)throw new ArgumentOutOfRangeException("rate");int n=(int)Math.Ceiling(Duration*rate);var raw=new double[n];var mono=new float[n];var random=new Random(811);double thunder=0,hiss=0,gust=0;
   // Thunder and hiss are one-pole low-pass filters of the same noise, one heavily smoothed and
   // one lightly. The rumble fades slowly. The crack is an early burst plus a Gaussian bump near
   // 0.14 s. The first 8 ms ramp in from silence.
   for(int i=0;i<n;i++){double t=i/(double)rate,noise=random.NextDouble()*2-1;thunder=thunder*.985+noise*.015;hiss=hiss*.88+noise*.12;double slowGain=.68+.18*Math.Sin(t*4.1)+.12*Math.Sin(t*7.3+.8);double rumble=(thunder*6+hiss*.9+.09*Math.Sin(t*2*Math.PI*43)+.055*Math.Sin(t*2*Math.PI*67))*slowGain*Math.Exp(-t*.35);double crack=noise*.65*Math.Exp(-t*38)+(noise-hiss)*.18*Math.Exp(-Math.Pow((t-.14)/.045,2));raw[i]=(rumble+crack)*Clamp(t/.008);}
   // Echo delays in samples for 0.11, 0.27 and 0.49 s.
   int d1=(int)(rate*.11),d2=(int)(rate*.27),d3=(int)(rate*.49);double peak=0;
   // Adds three quieter echoes, fades the last 0.65 s, and tracks the largest magnitude.
   for(int i=0;i<n;i++){double t=i/(double)rate;double y=(raw[i]+(i>=d1?raw[i-d1]*.34:0)+(i>=d2?raw[i-d2]*.22:0)+(i>=d3?raw[i-d3]*.14:0))*Clamp((Duration-t)/.65);mono[i]=(float)y;peak=Math.Max(peak,Math.Abs(y));}
   // Scales the peak to 0.88; an all-zero clip is left unscaled. The first and last samples are
   // forced to zero.
   double scale=peak>0?.88/peak:1; for(int i=0;i<n;i++)mono[i]=(float)(mono[i]*scale);mono[0]=mono[n-1]=0;return mono;}}
 /// <summary>
 /// Names with the prefix are sorted ordinally and must read prefix + 000, 001, and so on with no
 /// gaps or repeats. Example: 000, 001, 003 fails at index 2. Zero names or more than 512 also
 /// throw.
 /// </summary>
 public static class TreeRoster { public static int Count(IEnumerable<string> children){string[] names=children.Where(n=>n!=null&&n.StartsWith("PF_TwistedFan_",StringComparison.Ordinal)).OrderBy(n=>n,StringComparer.Ordinal).ToArray();if(names.Length<1||names.Length>512)throw new InvalidOperationException("Unexpected loaded forest population.");for(int i=0;i<names.Length;i++)if(names[i]!="PF_TwistedFan_"+i.ToString("D3"))throw new InvalidOperationException("Loaded forest tree identities are not consecutive.");return names.Length;}}
 public static class LightningSnapshot {
  /// <summary>
  /// The decoder throws on invalid UTF-8. Max caps both the packed and the expanded size, and
  /// MaxString caps each text field in bytes.
  /// </summary>
  static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true); const int Max=65536,MaxString=256; const string Prefix="PFL2:";
  /// <summary>
  /// Text uses its own int32 byte-count prefix rather than BinaryWriter's string format, and null
  /// is written as empty.
  /// </summary>
  static void Text(BinaryWriter w,string s){var b=Utf8.GetBytes(s??"");if(b.Length>MaxString)throw new InvalidDataException("Lightning text length");w.Write(b.Length);w.Write(b);}
  /// <summary>
  /// Also rejects a length longer than the bytes that remain.
  /// </summary>
  static string Text(BinaryReader r){int n=r.ReadInt32();if(n<0||n>MaxString||n>r.BaseStream.Length-r.BaseStream.Position)throw new InvalidDataException("Lightning text length");return Utf8.GetString(r.ReadBytes(n));}
  static int Count(BinaryReader r,int max){int n=r.ReadInt32();if(n<0||n>max)throw new InvalidDataException("Lightning array length");return n;}
  /// <summary>
  /// Validates before writing. The field order here must match Decode exactly.
  /// </summary>
  public static byte[] Encode(SharedState s,int count,float cap,float interval){if(count<1||count>512||s.owner<1||s.snapshotSerial<0||!StormModel.Finite(s.snapshotAt)||!StormModel.Validate(s,count,cap,interval))throw new InvalidDataException("Invalid lightning state");using(var payload=new MemoryStream()){using(var w=new BinaryWriter(payload,Utf8,true)){w.Write(0x324C4650u);Text(w,s.epoch);Text(w,s.protocol);Text(w,s.catalog);w.Write(s.owner);w.Write(s.snapshotSerial);w.Write(s.serial);w.Write(s.grantSerial);w.Write(s.lastTree);w.Write(s.lastActor);w.Write(s.warningTree);w.Write(s.warningActor);w.Write(s.automatic);w.Write(s.snapshotAt);w.Write(s.nextStrikeAt);w.Write(s.warningAt);w.Write(s.lastStrikeAt);w.Write(s.abandonedCharge);
      // The three per-tree arrays carry no lengths of their own; Decode reads each one using the
      // single count.
      w.Write(count);foreach(float c in s.charges)w.Write(c);foreach(float t in s.transferRemaining)w.Write(t);foreach(bool o in s.transferOccupied)w.Write(o);
      w.Write(s.grants.Length);foreach(var g in s.grants){w.Write(g.seq);w.Write(g.actor);w.Write(g.view);w.Write(g.tree);w.Write(g.amount);w.Write(g.targetX);w.Write(g.targetY);w.Write(g.targetZ);w.Write(g.burst);w.Write(g.expires);}
      w.Write(s.bursts.Length);foreach(var h in s.bursts){w.Write(h.seq);w.Write(h.tree);w.Write(h.actor);w.Write(h.view);w.Write(h.amount);w.Write(h.sx);w.Write(h.sy);w.Write(h.sz);w.Write(h.tx);w.Write(h.ty);w.Write(h.tz);w.Write(h.at);}}
   // The size limit applies to the uncompressed payload. The deflate stream is disposed before
   // packed is read, so all compressed bytes are flushed.
   if(payload.Length>Max)throw new InvalidDataException("Lightning expanded length");using(var packed=new MemoryStream()){using(var z=new DeflateStream(packed,CompressionLevel.Fastest,true))z.Write(payload.ToArray(),0,(int)payload.Length);return packed.ToArray();}}}
  /// <summary>
  /// Decompresses in 4 KB chunks and aborts as soon as the total would pass Max. The tree count
  /// must equal the caller's count.
  /// </summary>
  public static SharedState Decode(byte[] bytes,int count,float cap,float interval){if(count<1||count>512||bytes==null||bytes.Length<2||bytes.Length>Max)throw new InvalidDataException("Lightning packet length");using(var expanded=new MemoryStream()){using(var z=new DeflateStream(new MemoryStream(bytes),CompressionMode.Decompress)){var b=new byte[4096];int n;while((n=z.Read(b,0,b.Length))>0){if(expanded.Length+n>Max)throw new InvalidDataException("Lightning expanded length");expanded.Write(b,0,n);}}expanded.Position=0;using(var r=new BinaryReader(expanded,Utf8)){if(r.ReadUInt32()!=0x324C4650u)throw new InvalidDataException("Lightning signature");var s=new SharedState{epoch=Text(r),protocol=Text(r),catalog=Text(r),owner=r.ReadInt32(),snapshotSerial=r.ReadInt32(),serial=r.ReadInt32(),grantSerial=r.ReadInt32(),lastTree=r.ReadInt32(),lastActor=r.ReadInt32(),warningTree=r.ReadInt32(),warningActor=r.ReadInt32(),automatic=r.ReadBoolean(),snapshotAt=r.ReadDouble(),nextStrikeAt=r.ReadDouble(),warningAt=r.ReadDouble(),lastStrikeAt=r.ReadDouble(),abandonedCharge=r.ReadSingle()};int n=Count(r,512);if(n!=count)throw new InvalidDataException("Lightning tree count");
   s.charges=new float[n];s.transferRemaining=new float[n];s.transferOccupied=new bool[n];for(int i=0;i<n;i++)s.charges[i]=r.ReadSingle();for(int i=0;i<n;i++)s.transferRemaining[i]=r.ReadSingle();for(int i=0;i<n;i++)s.transferOccupied[i]=r.ReadBoolean();
   // At most 16 grants and 64 bursts are read.
   s.grants=new Grant[Count(r,16)];for(int i=0;i<s.grants.Length;i++)s.grants[i]=new Grant{seq=r.ReadInt32(),actor=r.ReadInt32(),view=r.ReadInt32(),tree=r.ReadInt32(),amount=r.ReadSingle(),targetX=r.ReadSingle(),targetY=r.ReadSingle(),targetZ=r.ReadSingle(),burst=r.ReadBoolean(),expires=r.ReadDouble()};
   s.bursts=new TransferStrike[Count(r,64)];for(int i=0;i<s.bursts.Length;i++)s.bursts[i]=new TransferStrike{seq=r.ReadInt32(),tree=r.ReadInt32(),actor=r.ReadInt32(),view=r.ReadInt32(),amount=r.ReadSingle(),sx=r.ReadSingle(),sy=r.ReadSingle(),sz=r.ReadSingle(),tx=r.ReadSingle(),ty=r.ReadSingle(),tz=r.ReadSingle(),at=r.ReadDouble()};
   // Rejects trailing bytes. Then it applies Encode's checks, plus a finite, non-negative
   // abandonedCharge.
   if(expanded.Position!=expanded.Length||s.owner<1||s.snapshotSerial<0||!StormModel.Finite(s.snapshotAt)||!StormModel.Finite(s.abandonedCharge)||s.abandonedCharge<0||!StormModel.Validate(s,count,cap,interval))throw new InvalidDataException("Invalid lightning state");return s;}}}
  public static string Room(byte[] bytes){return Prefix+Convert.ToBase64String(bytes);}
  /// <summary>
  /// An invalid base64 body makes FromBase64String throw, and Candidate turns that into a
  /// rejection.
  /// </summary>
  public static byte[] Packet(string s){if(s==null||!s.StartsWith(Prefix,StringComparison.Ordinal)||s.Length>Prefix.Length+87384)throw new InvalidDataException("Lightning room format");return Convert.FromBase64String(s.Substring(Prefix.Length));}
  /// <summary>
  /// Returns null for empty input, with no reason given. Protocol, catalog and owner must match,
  /// and so must the epoch when one is given. With no current state or a new epoch, the candidate
  /// wins. With the same owner, it needs a higher snapshotSerial; with a different owner, it needs
  /// a snapshotAt that is not older. A stale candidate returns null without a reason, and any
  /// exception's message becomes the reason.
  /// </summary>
  public static SharedState Candidate(string raw,SharedState current,string protocol,string catalog,string epoch,int owner,int trees,float cap,float interval,out string rejected){rejected=null;if(string.IsNullOrEmpty(raw))return null;try{var c=Decode(Packet(raw),trees,cap,interval);if(c.protocol!=protocol||c.catalog!=catalog||(!string.IsNullOrEmpty(epoch)&&c.epoch!=epoch)||c.owner!=owner){rejected="Lightning protocol/catalog/epoch/owner mismatch";return null;}return current==null||c.epoch!=current.epoch||(c.owner==current.owner?c.snapshotSerial>current.snapshotSerial:c.snapshotAt>=current.snapshotAt)?c:null;}catch(Exception e){rejected=e.Message;return null;}} }
}
