/*
 * Reads and writes a fixed-layout binary tree catalog, exposes tree charge and strike
 * notifications, and moves discharge grants between players as flat object arrays. A sender packs
 * a grant and its strike with DischargeWire.Pack. The receiver turns the array back into a
 * DischargeOffer with Read. DischargeReceiver.Apply then adds the charge to an ElectricalModel at
 * most once per epoch and sequence. The amount actually used travels back through Ack, ReadAck and
 * ShouldWriteAck.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Photon.Pun;
using MilaLio;
using UnityEngine;

namespace MilaLioLightning {
 public sealed class TreeCatalogData {
  public int version, treeCount; public string biomeId, bundleSha256; public Variant[] variants;
  /// <summary>
  /// Reads an int and rejects it outside the inclusive range. Where min equals max, the field must
  /// hold exactly that value.
  /// </summary>
  static int Count(BinaryReader r,int min,int max,string field){int n=r.ReadInt32(); if(n<min||n>max) throw new InvalidDataException("Invalid catalog "+field); return n;}
  /// <summary>
  /// Rejects NaN, infinity and any coordinate beyond ±1000.
  /// </summary>
  static bool Finite(float x){return !float.IsNaN(x)&&!float.IsInfinity(x);} static Point ReadPoint(BinaryReader r){var p=new Point{x=r.ReadSingle(),y=r.ReadSingle(),z=r.ReadSingle()}; if(!Finite(p.x)||!Finite(p.y)||!Finite(p.z)||Math.Abs(p.x)>1000||Math.Abs(p.y)>1000||Math.Abs(p.z)>1000)throw new InvalidDataException("Invalid catalog coordinate");return p;}
  /// <summary>
  /// The layout is: a header word, version 1, the biome id and bundle hash as BinaryReader
  /// length-prefixed strings, a tree count of 76, and 12 variants. Each variant holds an id equal
  /// to its index, a strike point, 1 to 512 non-degenerate segments, and 260 anchors. Each anchor's
  /// normal must have a squared length within 0.9 to 1.1, and its ring and side must fall within 0
  /// to 1000. Only the one biome id and bundle hash written here are accepted, and leftover bytes
  /// fail the read.
  /// </summary>
  public static TreeCatalogData Read(byte[] bytes){ if(bytes==null||bytes.Length<32||bytes.Length>1000000)throw new InvalidDataException("Invalid catalog byte length"); using(var stream=new MemoryStream(bytes,false))using(var r=new BinaryReader(stream,Encoding.UTF8)){ if(r.ReadUInt32()!=0x544C4650u)throw new InvalidDataException("Invalid catalog header"); var c=new TreeCatalogData{version=Count(r,1,1,"version"),biomeId=r.ReadString(),bundleSha256=r.ReadString(),treeCount=Count(r,76,76,"tree count")}; if(c.biomeId!="prototype/first-ridge"||c.bundleSha256!="B7359621E34879D639778E04BF85E1167EAA2B1EA924ECB401A09F6EEA290233")throw new InvalidDataException("Catalog does not match accepted biome"); c.variants=new Variant[Count(r,12,12,"variant count")]; for(int i=0;i<c.variants.Length;i++){var v=new Variant{id=Count(r,i,i,"variant id"),strike=ReadPoint(r)};v.segments=new Segment[Count(r,1,512,"segment count")];for(int s=0;s<v.segments.Length;s++){var a=ReadPoint(r);var b=ReadPoint(r);double dx=a.x-b.x,dy=a.y-b.y,dz=a.z-b.z;if(dx*dx+dy*dy+dz*dz<1e-12)throw new InvalidDataException("Degenerate catalog segment");v.segments[s]=new Segment{a=a,b=b};}v.anchors=new Anchor[Count(r,260,260,"anchor count")];for(int a=0;a<v.anchors.Length;a++){var p=ReadPoint(r);var n=ReadPoint(r);double l=n.x*n.x+n.y*n.y+n.z*n.z;if(l<.9||l>1.1)throw new InvalidDataException("Invalid catalog normal");v.anchors[a]=new Anchor{p=p,normal=n,ring=Count(r,0,1000,"ring"),side=Count(r,0,1000,"side")};}c.variants[i]=v;} if(stream.Position!=stream.Length)throw new InvalidDataException("Trailing catalog data");return c;} }
  public sealed class Segment{public Point a,b;} public sealed class Anchor{public Point p,normal;public int ring,side;} public sealed class Variant{public int id;public Point strike;public Segment[] segments;public Anchor[] anchors;} public struct Point{public float x,y,z;}
  /// <summary>
  /// Writes fields in exactly Read's order. The writer leaves the stream open so it can be flushed
  /// and copied out. Write does not check Read's limits, so its output may still fail Read.
  /// </summary>
  public byte[] Write(){using(var ms=new MemoryStream()){using(var w=new BinaryWriter(ms,Encoding.UTF8,true)){w.Write(0x544C4650u);w.Write(version);w.Write(biomeId);w.Write(bundleSha256);w.Write(treeCount);w.Write(variants.Length);foreach(var v in variants){w.Write(v.id);WritePoint(w,v.strike);w.Write(v.segments.Length);foreach(var s in v.segments){WritePoint(w,s.a);WritePoint(w,s.b);}w.Write(v.anchors.Length);foreach(var a in v.anchors){WritePoint(w,a.p);WritePoint(w,a.normal);w.Write(a.ring);w.Write(a.side);}}w.Flush();return ms.ToArray();}}}
  static void WritePoint(BinaryWriter w,Point p){w.Write(p.x);w.Write(p.y);w.Write(p.z);} }
 /// <summary>
 /// Waiting leaves an offer unrecorded so it can be tried again. Handled means its outcome is
 /// stored.
 /// </summary>
 public sealed class DischargeOffer { public string epoch; public Grant grant; public TransferStrike hit; } public enum DischargeResult { Ignore, Waiting, Handled }
 public static class ItemTreeAPI {
  /// <summary>
  /// ChargeAt is supplied from outside; without it, Charge reports 0.
  /// </summary>
  public static Func<int,float> ChargeAt; public static event Action<int> Struck;
  public static float Charge(int tree) { return ChargeAt != null ? ChargeAt(tree) : 0; }
  /// <summary>
  /// Each handler runs separately and has its exception logged, so one failing subscriber does not
  /// stop the ones after it.
  /// </summary>
  internal static void Notify(int tree) { var h = Struck; if (h == null) return; foreach (Action<int> a in h.GetInvocationList()) { try { a(tree); } catch (Exception e) { UnityEngine.Debug.LogException(e); } } } }

 public static class DischargeWire {
  /// <summary>
  /// Thirteen slots: 0 to 3 are seq, tree, actor and view; 4 is the amount; 5 and 6 are the strike
  /// and expiry times as doubles; 7 to 9 are the source point; 10 to 12 are the target point.
  /// </summary>
  public static object[] Pack(Grant g,TransferStrike h)=>new object[]{g.seq,g.tree,g.actor,g.view,g.amount,h.at,g.expires,h.sx,h.sy,h.sz,h.tx,h.ty,h.tz};
  /// <summary>
  /// Every slot must already hold its exact boxed type, or null is returned. The values must then
  /// satisfy seq ≥ 1, a tree in [0, trees), actor and view ≥ 1, an amount in (0, cap], and an
  /// expiry no earlier than the strike and at most 16 after it. Example: at = 100 with expires =
  /// 116 passes, while 116.5 fails. The target point fills both the grant and the strike.
  /// </summary>
  public static DischargeOffer Read(object[] d,string epoch,int trees,float cap){ if(d==null||d.Length!=13||string.IsNullOrEmpty(epoch))return null; for(int i=0;i<4;i++)if(!(d[i] is int))return null; if(!(d[4] is float && d[5] is double && d[6] is double)||d.Skip(7).Any(x=>!(x is float)))return null; var g=new Grant{seq=(int)d[0],tree=(int)d[1],actor=(int)d[2],view=(int)d[3],amount=(float)d[4],burst=true,expires=(double)d[6],targetX=(float)d[10],targetY=(float)d[11],targetZ=(float)d[12]}; var h=new TransferStrike{seq=g.seq,tree=g.tree,actor=g.actor,view=g.view,amount=g.amount,at=(double)d[5],sx=(float)d[7],sy=(float)d[8],sz=(float)d[9],tx=g.targetX,ty=g.targetY,tz=g.targetZ}; if(g.seq<1||g.tree<0||g.tree>=trees||g.actor<1||g.view<1||!StormModel.Finite(g.amount)||g.amount<=0||g.amount>cap||!StormModel.Finite(g.expires)||!StormModel.Finite(h.at)||g.expires<h.at||g.expires-h.at>16||d.Skip(7).Any(x=>!StormModel.Finite((float)x)))return null; return new DischargeOffer{epoch=epoch,grant=g,hit=h}; }
  public static object[] Ack(string epoch,int seq,float used)=>new object[]{epoch,seq,used};
  /// <summary>
  /// Writes when no valid ack for this epoch is stored (s stays 0), when the stored seq is older,
  /// or when the same seq holds a used value that differs by more than 1e-6. Example: stored (5,
  /// .3) and new (5, .3) gives false; a new seq of 6 gives true; a stored 7 blocks 6.
  /// </summary>
  public static bool ShouldWriteAck(object current,string epoch,int seq,float used){int s;float u;return !(ReadAck(current,epoch,out s,out u)&&s>=seq)||(s==seq&&Math.Abs(u-used)>1e-6f);}
  /// <summary>
  /// Requires a matching epoch, seq &gt; 0, and used within [0, 1].
  /// </summary>
  public static bool ReadAck(object raw,string epoch,out int seq,out float used){seq=0;used=0;var d=raw as object[]; if(d==null||d.Length!=3||(d[0] as string)!=epoch||!(d[1] is int)||!(d[2] is float))return false; seq=(int)d[1];used=(float)d[2];return seq>0&&StormModel.Finite(used)&&used>=0&&used<=1;} }
 /// <summary>
 /// Receipts are keyed by epoch and seq; Remember seeds them, for example from acks that were
 /// already published.
 /// </summary>
 public sealed class DischargeReceiver { readonly GrantReceipts receipts=new GrantReceipts(); public void Remember(string epoch,int seq,float used){receipts.Record(epoch,seq,used);}
  /// <summary>
  /// Offers for another epoch or actor are ignored. A repeated seq returns the stored used value.
  /// Expired, changed-character, dead and invalid-field cases are recorded with 0 used, so they are
  /// never retried. A missing character or unready model returns Waiting and records nothing.
  /// Otherwise charge is added through StormModel.Accepted. Used is the actual rise, not below 0,
  /// and reads "full" when nothing fits.
  /// </summary>
  public DischargeResult Apply(DischargeOffer offer,string epoch,int actor,int view,double now,bool ready,bool alive,bool firedInField,ElectricalModel model,out float used,out string reason){used=0;reason="other target/world";if(offer==null||offer.epoch!=epoch||offer.grant.actor!=actor)return DischargeResult.Ignore;var g=offer.grant;if(receipts.TryRead(epoch,g.seq,out used)){reason="duplicate";return DischargeResult.Handled;}if(now>g.expires)reason="expired";else if(view<=0){reason="waiting for character";return DischargeResult.Waiting;}else if(view!=g.view)reason="character changed";else if(!alive)reason="dead";else if(!firedInField)reason="invalid firing field";else if(!ready){reason="waiting for electrical/forest readiness";return DischargeResult.Waiting;}else{float before=model.Charge;model.Set(before+StormModel.Accepted(g.amount,before,1,true));used=Math.Max(0,model.Charge-before);reason=used>0?"applied":"full";}receipts.Record(epoch,g.seq,used);return DischargeResult.Handled;}}
}
