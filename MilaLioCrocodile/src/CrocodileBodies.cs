/*
 * Builds and animates a crocodile's visuals and the physical hold that pins a character's left
 * foot to its mouth. SharedCrocMeshes reference-counts a mesh cache held by the model: each
 * CrocVisual retains it when built and releases it in Dispose, and the release that brings the
 * count to zero destroys the cached meshes. CrocVisual assembles body, jaw and four leg pivots
 * from model parts. Each frame, its Tick reads an Agent's position, speed, hop and mode to drive
 * smoothing, gait, jaw, tail, a snap sound and water rings. LegHold joints the foot to a kinematic
 * anchor, pulls that anchor toward a mouth point and restores the foot when disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
namespace MilaLioCrocodile {
 /// <summary>
 /// Meshes are keyed by part name only, so the offset given on the first Get for a name is baked in
 /// and later offsets are ignored.
 /// </summary>
 public sealed class SharedCrocMeshes{
  readonly Dictionary<string,Mesh> cache=new Dictionary<string,Mesh>();
  /// <summary>
  /// Number of Retain calls not yet matched by Release.
  /// </summary>
  int leases;
  public void Retain(){leases++;}
  /// <summary>
  /// Shifts every vertex by -offset so the part's pivot becomes the mesh origin. A new mesh is
  /// built on each call and nothing is cached here.
  /// </summary>
  public static Mesh Create(ModelPart p,Vector3 offset){var m=new Mesh{name="PF_Croc_"+p.name};m.vertices=p.vertices.Select(v=>v-offset).ToArray();m.triangles=p.triangles;m.normals=p.normals;m.colors=p.colors;m.RecalculateBounds();return m;}
  public Mesh Get(ModelPart p,Vector3 offset){Mesh m;if(!cache.TryGetValue(p.name,out m)){m=Create(p,offset);cache.Add(p.name,m);}return m;}
  /// <summary>
  /// Throws on more releases than retains. Only the release that reaches zero destroys the meshes
  /// and empties the cache, so a later Get rebuilds them.
  /// </summary>
  public void Release(){if(leases<=0)throw new InvalidOperationException("Crocodile mesh lease underflow");if(--leases!=0)return;foreach(var m in cache.Values)if(m)UnityEngine.Object.Destroy(m);cache.Clear();}
 }
 public sealed class CrocVisual:IDisposable{
  public GameObject root;readonly SharedCrocMeshes shared;bool disposed;
  static Transform Node(string name,Transform parent,Vector3 pos){var g=new GameObject(name);g.layer=2;g.transform.SetParent(parent,false);g.transform.localPosition=pos;return g.transform;}
  /// <summary>
  /// lastSerial starts at -1 so the first serial seen never plays the snap. lastAnimation throttles
  /// the tail rewrite.
  /// </summary>
  readonly List<Mesh> meshes=new List<Mesh>();readonly Transform body,jaw;readonly Material material;readonly Mesh tail;readonly Vector3[] tailBase,tailWork;readonly List<Transform> legs=new List<Transform>();readonly List<LineRenderer> ripples=new List<LineRenderer>();readonly AudioSource sound;readonly AudioClip snap;float phase;int lastSerial=-1;double lastAnimation;Mode lastMode;
  public CrocVisual(Transform parent,int id,CreatureModel model,Shader shader,Texture texture){
   shared=model.sharedMeshes;shared.Retain();
   // The 1.25 scale is undone in the ripple height in Tick.
   root=new GameObject("PF_Crocodile_"+id.ToString("D2"));root.layer=2;root.transform.SetParent(parent,false);root.transform.localScale=Vector3.one*1.25f;
   body=Node("AnimatedBody",root.transform,Vector3.zero);jaw=Node("JawPivot",body,new Vector3(0,.43f,.55f));
   material=new Material(shader){name="PF_Crocodile_OliveSkin"};material.SetColor("_BaseColor",Color.white);material.SetColor("_BackColor",Color.white);
   material.SetFloat("_NoiseStrength",.28f);material.SetFloat("_NoiseScale",1.2f);material.SetFloat("_NoiseAspect",.65f);if(texture)material.SetTexture("_NoiseTex",texture);
   // Legs are stored in order LFront, LRear, RFront, RRear. Left shoulders get a negative x.
   var joints=new Dictionary<string,Transform>();foreach(var leg in new[]{"LFront","LRear","RFront","RRear"}){float sign=leg[0]=='L'?-1:1;float z=leg.Contains("Front")?.26f:-.56f;joints[leg]=Node(leg+"Shoulder",body,new Vector3(sign*.32f,.40f,z));legs.Add(joints[leg]);}
   // LowerJaw hangs from the jaw, parts whose names start with a leg key hang from that shoulder,
   // and all others hang from the body. center recentres the mesh on its pivot.
   foreach(var part in model.parts){Transform p=body;Vector3 center=Vector3.zero;if(part.name=="LowerJaw"){p=jaw;center=jaw.localPosition;}else foreach(var c in joints)if(part.name.StartsWith(c.Key,StringComparison.Ordinal)){p=c.Value;center=c.Value.localPosition;break;}
    Transform piece=Node(part.name,p,Vector3.zero);
    // Tail gets its own mesh because Tick rewrites its vertices, and a shared one would bend every
    // crocodile's tail. Only that mesh goes into meshes, so Dispose destroys it while shared
    // meshes follow the lease.
    Mesh m=part.name=="Tail"?SharedCrocMeshes.Create(part,center):shared.Get(part,center);if(part.name=="Tail")meshes.Add(m);
    piece.gameObject.AddComponent<MeshFilter>().sharedMesh=m;MeshRenderer r=piece.gameObject.AddComponent<MeshRenderer>();r.sharedMaterial=material;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;r.receiveShadows=true;r.allowOcclusionWhenDynamic=false;
    if(part.name=="Tail"){tail=m;tailBase=m.vertices;tailWork=new Vector3[tailBase.Length];}}
   sound=root.AddComponent<AudioSource>();sound.spatialBlend=1;sound.rolloffMode=AudioRolloffMode.Linear;sound.minDistance=2;sound.maxDistance=25;sound.volume=.5f;
   // The clip is 0.4 s at 22050 Hz (8820 samples): noise decaying by exp(-20t) plus a sine
   // decaying by exp(-13t). The seed 420+id makes each crocodile differ but stay repeatable.
   const int rate=22050,frames=rate*2/5;snap=AudioClip.Create("PF_CrocJawSnap",frames,1,rate,false);var samples=new float[frames];var random=new System.Random(420+id);for(int i=0;i<samples.Length;i++){float t=i/(float)rate;samples[i]=((float)random.NextDouble()*2-1)*(float)Math.Exp(-t*20)*.5f+(float)Math.Sin(t*500)*(float)Math.Exp(-t*13)*.15f;}snap.SetData(samples,0);
   // Two looping 25-point rings stay disabled until Tick decides they show.
   for(int i=0;i<2;i++){var g=Node("Wake"+i,root.transform,Vector3.zero);var l=g.gameObject.AddComponent<LineRenderer>();l.useWorldSpace=false;l.loop=true;l.positionCount=25;l.startWidth=l.endWidth=.035f;l.sharedMaterial=material;l.startColor=l.endColor=new Color(.6f,.72f,.64f);l.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;l.enabled=false;ripples.Add(l);}
  }
  /// <summary>
  /// Live turns false after Dispose or if root was destroyed elsewhere.
  /// </summary>
  public bool Live=>!disposed&&root;public bool SetVisible(bool visible){if(!Live)return false;root.SetActive(visible);return true;}
  public void Tick(Agent a,NavGrid nav,float dt,double now){if(!Live)return;
   // Jumps straight to the target when it is over 6 units away (squared 36). Otherwise it eases at
   // rate 14; at dt=1/60 it covers about 21% of the gap.
   root.transform.localPosition=(root.transform.localPosition-new Vector3(a.pos.x,a.pos.y+a.hop,a.pos.z)).sqrMagnitude>36?new Vector3(a.pos.x,a.pos.y+a.hop,a.pos.z):Vector3.Lerp(root.transform.localPosition,new Vector3(a.pos.x,a.pos.y+a.hop,a.pos.z),1-Mathf.Exp(-dt*14));
   root.transform.localRotation=Quaternion.Slerp(root.transform.localRotation,Quaternion.Euler(0,a.yaw,0),1-Mathf.Exp(-dt*14));
   // A water value at or below -90000 means no water. The crocodile counts as swimming when more
   // than 0.1 below the surface. Gait frequency at speed 2 is 7, and idle is 1.2.
   float freq=a.speed>.05f?5+a.speed:1.2f;phase+=dt*freq;int i=nav.Index(a.pos);bool water=i>=0&&nav.water[i]>-90000&&a.pos.y<nav.water[i]-.1f;
   body.localPosition=new Vector3(0,(water?.012f:.018f)*Mathf.Sin(phase*2)*(a.speed>.05f?1:.3f),0);
   body.localRotation=Quaternion.Euler(a.mode==Mode.Lunge?-12*Mathf.Clamp01(a.hop/.6f):0,Mathf.Sin(phase)*Mathf.Min(a.speed,3)*.7f,water?Mathf.Sin(phase)*1.5f:0);
   // Target jaw angle in degrees per mode: Lunge 32, Windup 24, Drag 8, Cooldown 4, anything else
   // 1.
   float open=a.mode==Mode.Lunge?32:a.mode==Mode.Windup?24:a.mode==Mode.Drag?8:a.mode==Mode.Cooldown?4:1;
   jaw.localRotation=Quaternion.Slerp(jaw.localRotation,Quaternion.Euler(open,0,0),1-Mathf.Exp(-dt*18));
   // Legs 0 and 3 (LFront, RRear) swing together, opposite legs 1 and 2, giving a diagonal gait.
   for(int l=0;l<legs.Count;l++){float offset=l==0||l==3?0:Mathf.PI;float sweep=Mathf.Sin(phase+offset)*(a.speed>.1f?(water?14:22):2);legs[l].localRotation=Quaternion.Euler(a.mode==Mode.Lunge?40:(water?15:0),sweep,water?(l<2?10:-10):0);}
   // Runs at most every 0.07 s. d is 0 for z ≥ -0.63 and 1 for z ≤ -1.99, so sway grows
   // quadratically toward the tip. At z=-1.31, d=0.5 and the moving amplitude is 0.05.
   if(now-lastAnimation>.07){lastAnimation=now;for(int v=0;v<tailWork.Length;v++){var w=tailBase[v];float d=Mathf.Clamp01((-w.z-.63f)/1.36f);w.x+=Mathf.Sin(phase-d*2.8f)*d*d*(a.speed>.1f?.2f:.045f);tailWork[v]=w;}tail.vertices=tailWork;tail.RecalculateNormals();tail.RecalculateBounds();}
   // Snaps only when a new serial arrives while the agent is in Drag.
   if(a.serial!=lastSerial){if(lastSerial>=0&&a.mode==Mode.Drag)sound.PlayOneShot(snap);lastSerial=a.serial;}lastMode=a.mode;
   // Each ring cycles t from 0 to 1 at 0.6 per second, the second ring half a cycle behind. It
   // widens from 0.4 to 1.2 and thins to nothing. Height puts it at the water surface in root
   // space.
   for(int ring=0;ring<ripples.Count;ring++){var lr=ripples[ring];lr.enabled=water&&a.speed>.1f&&a.hop<.1f;if(!lr.enabled)continue;float t=(float)((now*.6+ring*.5)%1);float radius=.4f+t*.8f;for(int j=0;j<25;j++){float angle=j*Mathf.PI*2/25;lr.SetPosition(j,new Vector3(Mathf.Sin(angle)*radius,(nav.water[nav.Index(a.pos)]-a.pos.y)/1.25f+.015f,Mathf.Cos(angle)*radius*1.4f-.5f));}lr.startWidth=lr.endWidth=.03f*(1-t);}
  }
  /// <summary>
  /// Repeat calls do nothing. It destroys the hierarchy, the own tail mesh, the material and the
  /// clip, then gives up the lease.
  /// </summary>
  public void Dispose(){if(disposed)return;disposed=true;if(root)UnityEngine.Object.Destroy(root);foreach(var mesh in meshes)if(mesh)UnityEngine.Object.Destroy(mesh);if(material)UnityEngine.Object.Destroy(material);if(snap)UnityEngine.Object.Destroy(snap);shared.Release();}
 }
 public sealed class LegHold:IDisposable{
  readonly Character person;readonly Rigidbody foot,anchor;readonly ConfigurableJoint joint;readonly int originalIterations,originalVelocity;
  public int view,agent,serial;public string epoch;
  public bool Valid=>foot&&anchor&&joint&&person&&person.data&&!person.data.dead;
  public LegHold(Character c,Agent a,string run){
   person=c;view=c.photonView.ViewID;agent=a.id;serial=a.serial;epoch=run;
   // Throws before anything is created if the left foot has no rigidbody.
   Bodypart part;if(!c.refs.ragdoll.partDict.TryGetValue(BodypartType.Foot_L,out part)||!part.Rig)throw new Exception("Left foot body missing");foot=part.Rig;
   var anchorObject=new GameObject("PF_Crocodile_LegAnchor");anchorObject.layer=2;anchor=anchorObject.AddComponent<Rigidbody>();anchor.isKinematic=true;anchor.useGravity=false;anchor.position=foot.position;anchor.interpolation=RigidbodyInterpolation.Interpolate;
   // Originals are kept so Dispose can restore them.
   originalIterations=foot.solverIterations;originalVelocity=foot.solverVelocityIterations;foot.solverIterations=Math.Max(16,originalIterations);foot.solverVelocityIterations=Math.Max(12,originalVelocity);
   // Position is locked to the anchor, rotation stays free and the joint never breaks, so the foot
   // is pinned but can swivel.
   joint=foot.gameObject.AddComponent<ConfigurableJoint>();joint.connectedBody=anchor;joint.autoConfigureConnectedAnchor=false;joint.anchor=Vector3.zero;joint.connectedAnchor=Vector3.zero;joint.xMotion=joint.yMotion=joint.zMotion=ConfigurableJointMotion.Locked;joint.angularXMotion=joint.angularYMotion=joint.angularZMotion=ConfigurableJointMotion.Free;joint.breakForce=Mathf.Infinity;joint.breakTorque=Mathf.Infinity;joint.enableCollision=false;joint.enablePreprocessing=false;joint.projectionMode=JointProjectionMode.None;
  }
  /// <summary>
  /// The anchor moves at most 12 units per second, dragging the foot toward the mouth instead of
  /// teleporting it.
  /// </summary>
  public void Tick(Vector3 mouth,float dt){if(!Valid)return;if(person.refs.climbing&&person.data.isClimbingAnything)person.refs.climbing.StopAnyClimbing();person.refs.movement.CapFallDamage(0,.3f);anchor.MovePosition(Vector3.MoveTowards(anchor.position,mouth,12*dt));}
  /// <summary>
  /// Calls CapFallDamage with 1 where Tick passed 0.3.
  /// </summary>
  public void Dispose(){if(joint)UnityEngine.Object.Destroy(joint);if(anchor)UnityEngine.Object.Destroy(anchor.gameObject);if(foot){foot.solverIterations=originalIterations;foot.solverVelocityIterations=originalVelocity;}if(person&&person.refs!=null&&person.refs.movement)person.refs.movement.CapFallDamage(0,1);}
 }
}
