/*
 * Parses a binary table of item spawn sites and rejects malformed input with InvalidDataException.
 * The layout is a 16-byte header ("TFIS", version 1, seed, count) followed by count fixed 40-byte
 * records, read in order into ItemSite objects.
 */
using System; using System.IO; using UnityEngine;
namespace LannoBex {
public sealed class ItemSite { public int id,tree,branch,room; public Kind kind; public Vector3 position; public float scale; }
public sealed class ItemSites {
 public int seed; public ItemSite[] sites;
 public static ItemSites Read(byte[] bytes){
  if(bytes==null||bytes.Length<16||bytes.Length>4000000)throw new InvalidDataException("Invalid item sites");
  using(var memory=new MemoryStream(bytes))using(var r=new BinaryReader(memory)){
   if(new string(r.ReadChars(4))!="TFIS"||r.ReadInt32()!=1)throw new InvalidDataException("Item site version");
   var result=new ItemSites{seed=r.ReadInt32()};int count=r.ReadInt32();
   // The length must match exactly: 4 sites need 16+4×40 = 176 bytes.
   if(count<4||count>2000||memory.Length!=16+count*40L)throw new InvalidDataException("Item site size");
   result.sites=new ItemSite[count];
   for(int i=0;i<count;i++){
    var s=new ItemSite{id=r.ReadInt32(),kind=(Kind)r.ReadInt32(),tree=r.ReadInt32(),branch=r.ReadInt32(),room=r.ReadInt32(),position=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle()),scale=r.ReadSingle()};float reserved=r.ReadSingle();
    // Each record's id must equal its index. Tree, branch and room may be -1, scale must lie in
    // (0,2], and the trailing reserved float must be 0.
    if(s.id!=i||s.kind<Kind.Milk||s.kind>Kind.Takoyaki||s.tree<-1||s.branch<-1||s.room<-1||!ItemRules.Finite(s.position.x)||!ItemRules.Finite(s.position.y)||!ItemRules.Finite(s.position.z)||s.scale<=0||s.scale>2||reserved!=0)throw new InvalidDataException("Invalid item site record");
    result.sites[i]=s;
   }
   return result;
  }
 }
}
}
