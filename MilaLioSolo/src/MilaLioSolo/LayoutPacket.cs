/*
 * Parses a binary runtime layout into ground, optional mountain, water, prop and tree records,
 * checking every count, coordinate, name and index as it reads, so malformed input throws instead
 * of yielding a partial packet. Read keeps a fixed order: signature, seed, attempt, ground mesh,
 * mountain chunks (second signature only), water meshes, props, trees, then an end-of-stream
 * check. Counts go through Count, floats through F, names through Text and meshes through Mesh.
 */
namespace MilaLioSolo{using System;using System.IO;using System.Collections.Generic;using System.Text;using UnityEngine;
public sealed class LayoutPacket{
public int seed;
public int attempt;
public Geometry ground;
public Geometry[] mountain=new Geometry[0];
public Geometry[] water;
public Prop[] props;
public Tree[] trees;
public sealed class Geometry{public string name;public Vector3[] vertices;public Vector3[] normals;public int[] indices;}
public sealed class Prop{public string name;public Matrix4x4 matrix;}
public sealed class Tree{public string name;public int variant;public Vector3 position;public Vector3 scale;public Quaternion rotation;}
/// <summary>
/// Reads an int32 count and throws if it falls outside the inclusive range lo to hi.
/// </summary>
static int Count(BinaryReader r,int lo,int hi){int n=r.ReadInt32();if(n<lo||n>hi)throw new InvalidDataException("Runtime layout count");return n;}
/// <summary>
/// Rejects NaN, infinities and any magnitude above 10000, so every coordinate stays within that
/// range.
/// </summary>
static float F(BinaryReader r){float v=r.ReadSingle();if(float.IsNaN(v)||float.IsInfinity(v)||Math.Abs(v)>10000f)throw new InvalidDataException("Runtime layout coordinate");return v;}
/// <summary>
/// Names are length-prefixed UTF-8 of 1 to 80 bytes; the throwing decoder rejects invalid byte
/// sequences, and slash, backslash and colon are refused.
/// </summary>
static string Text(BinaryReader r){int n=Count(r,1,80);byte[] b=r.ReadBytes(n);if(b.Length!=n)throw new EndOfStreamException();string text=new UTF8Encoding(false,true).GetString(b);if(text.IndexOfAny(new char[]{'/','\\',':'})>=0)throw new InvalidDataException("Runtime object name");return text;}
static Vector3 V(BinaryReader r){return new Vector3(F(r),F(r),F(r));}
/// <summary>
/// Before allocating, checks that the remaining stream can hold 24 bytes per vertex (position and
/// normal, three floats each) plus 4 per index; for example 1000 vertices and 3000 indices need
/// 36000 bytes.
/// </summary>
static Geometry Mesh(BinaryReader r){Geometry g=new Geometry{name=Text(r)};int v=Count(r,3,300000),i=Count(r,3,1800000);if(i%3!=0||v*24L+i*4>r.BaseStream.Length-r.BaseStream.Position)throw new InvalidDataException("Runtime mesh length");g.vertices=new Vector3[v];g.normals=new Vector3[v];g.indices=new int[i];for(int k=0;k<v;k++)g.vertices[k]=V(r);for(int k=0;k<v;k++)g.normals[k]=V(r);for(int k=0;k<i;k++){int x=r.ReadInt32();if(x<0||x>=v)throw new InvalidDataException("Runtime mesh index");g.indices[k]=x;}return g;}
public static LayoutPacket Read(byte[] bytes){if(bytes==null||bytes.Length>32000000)throw new InvalidDataException("Runtime layout length");using(BinaryReader r=new BinaryReader(new MemoryStream(bytes))){uint sig=r.ReadUInt32();if(sig!=0x314C4650u&&sig!=0x324C4650u)throw new InvalidDataException("Runtime layout signature");LayoutPacket d=new LayoutPacket{seed=r.ReadInt32(),attempt=Count(r,0,16),ground=Mesh(r)};if(d.ground.name!="PF_PoolRaisedGround")throw new InvalidDataException("Runtime ground name");
// Exactly eight chunks, each named in order with a two-digit suffix, so chunk 3 must be
// PF_MountainV2_03.
if(sig==0x324C4650u){int m=Count(r,8,8);d.mountain=new Geometry[m];for(int i=0;i<m;i++){d.mountain[i]=Mesh(r);if(d.mountain[i].name!="PF_MountainV2_"+i.ToString("D2"))throw new InvalidDataException("Mountain chunk identity");}}
// The seen set carries over to the prop loop, so a prop name cannot repeat a water name either.
int n=Count(r,1,64);d.water=new Geometry[n];var seen=new HashSet<string>();for(int i=0;i<n;i++){d.water[i]=Mesh(r);if(!d.water[i].name.StartsWith("PF_PoolWater_",StringComparison.Ordinal)||!seen.Add(d.water[i].name))throw new InvalidDataException("Runtime water identity");}
// The 16 floats fill the matrix row by row, since k/4 is the row; the bottom-right element must be
// 1 within 0.0001.
n=Count(r,1,128);d.props=new Prop[n];for(int i=0;i<n;i++){Prop p=new Prop{name=Text(r)};if(!(p.name.StartsWith("PF_PoolBankRock_",StringComparison.Ordinal)||p.name.StartsWith("PF_PoolDryOutcrop_",StringComparison.Ordinal))||!seen.Add(p.name))throw new InvalidDataException("Runtime prop identity");Matrix4x4 m=new Matrix4x4();for(int k=0;k<16;k++)m[k/4,k%4]=F(r);if(Math.Abs(m[3,3]-1f)>0.0001f)throw new InvalidDataException("Runtime prop transform");p.matrix=m;d.props[i]=p;}
// Tree i must carry a three-digit index and variant i mod 12, so tree 13 is PF_TwistedFan_013 with
// variant 1; every scale axis must be positive and the scale magnitude at most 15.
n=Count(r,12,512);d.trees=new Tree[n];for(int i=0;i<n;i++){Tree t=new Tree{name=Text(r),variant=Count(r,0,11),position=V(r)};t.rotation=new Quaternion(F(r),F(r),F(r),F(r));t.scale=V(r);if(t.name!="PF_TwistedFan_"+i.ToString("D3")||t.variant!=(i%12)||t.scale.x<=0||t.scale.y<=0||t.scale.z<=0||t.scale.magnitude>15f)throw new InvalidDataException("Runtime tree identity");d.trees[i]=t;}
if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Trailing runtime layout bytes");return d;}}
}}
