/*
 * Drives timed electrical swarms in two cave chambers. SwarmCatalog.Read parses and checks a
 * binary description of the chambers and their swarm sites. Chamber.Weight and SwarmCatalog.Weight
 * give a 0..1 measure of how far a point lies inside a chamber or its portal corridors. SwarmClock
 * turns elapsed time into a pulse strength and counts periodic transfers. SwarmVisuals builds a
 * particle cloud, point light, discharge ribbon and four spark ribbons per site, and its Tick
 * expects clocks indexed by site id, which works because the reader forces each site id to equal
 * its index.
 */
using System;
using System.Linq;
using System.IO;
using UnityEngine;
using MilaLioLightning;
namespace RenbeBex{public sealed class SwarmClock{public readonly double Period,Phase,Duration;public double TransferRemaining;public int Transfers;public SwarmClock(double period,double phase,double duration,double transferInterval){
// Period must exceed Duration, so every cycle ends with a silent gap. The transfer interval set
// here is independent of Period.
if(!(Finite(period)&&Finite(phase)&&Finite(duration)&&period>duration&&phase>=0&&phase<period&&duration>0)||transferInterval<=0)throw new ArgumentException("Invalid swarm timing");
Period=period;Phase=phase;Duration=duration;TransferRemaining=transferInterval;}
public static bool Finite(double n)=>!double.IsNaN(n)&&!double.IsInfinity(n);
static double Ease(double t){t=Math.Max(0,Math.Min(1,t));return t*t*(3-2*t);}
/// <summary>
/// The pulse eases up over min(1, 0.25·Duration) and down over min(1.5, 0.35·Duration), and the
/// smaller of the two ramps wins. For example, with Duration=4 and offset a=0.5, the rise gives
/// Ease(0.5)=0.5 and the fall gives Ease(3.5/1.4→1)=1, so the pulse is 0.5. Negative elapsed is
/// clamped to 0.
/// </summary>
public double Pulse(double elapsed){double a=(Math.Max(0,elapsed)+Phase)%Period;if(a>=Duration)return 0;return Math.Min(Ease(a/Math.Min(1,Duration*.25)),Ease((Duration-a)/Math.Min(1.5,Duration*.35)));}
public bool TickDose(double dt,double interval){if(!(Finite(dt)&&dt>=0&&Finite(interval))||interval<=0)throw new ArgumentException("Invalid swarm step");
// C# % keeps the sign of the negative overshoot, so the overshoot carries into the next interval.
// For example, interval 2 with remaining -0.5 gives 1.5. A call counts at most one transfer, even
// if dt spans several intervals. A result at or near zero resets to a full interval.
TransferRemaining-=dt;if(TransferRemaining>1e-6)return false;TransferRemaining=interval+(TransferRemaining%interval);if(TransferRemaining<=1e-6)TransferRemaining=interval;Transfers++;return true;}}

public sealed class Chamber{public int id;public float x,y,height,width,depth,mouth,throat;public float[] front;public Vector3[] portals;
/// <summary>
/// The 17 samples cover the chamber height in 16 spans. With y=0, height=100 and at=50, a=8 and
/// b=8, so the result is front[8]. At the top, b is capped at 15 and t=1, which gives front[16].
/// Heights outside the chamber clamp to the end samples.
/// </summary>
public float Front(float at){float a=Mathf.Clamp01((at-y)/height)*16;int b=Math.Min(15,(int)a);return Mathf.Lerp(front[b],front[b+1],a-b);}
/// <summary>
/// The box spans the chamber body, padded by 10 on every side, and reaches from the smallest front
/// sample to the largest plus depth. It is then grown by ±(25,14,25) around each portal point. The
/// catalog uses it to reject sites placed outside their room.
/// </summary>
public Bounds Bounds{get{float z=float.PositiveInfinity,Z=float.NegativeInfinity;foreach(float v in front){z=Mathf.Min(z,v);Z=Mathf.Max(Z,v);}var b=new Bounds();b.SetMinMax(new Vector3(x-width-10,y-10,z-10),new Vector3(x+width+10,y+height+10,Z+depth+10));foreach(var p in portals){b.Encapsulate(p+new Vector3(25,14,25));b.Encapsulate(p-new Vector3(25,14,25));}return b;}}
static float Smooth(float v){v=Mathf.Clamp01(v);return v*v*(3-2*v);}
/// <summary>
/// The body term is a superellipse with exponent 3.5, centred on x and on the front's mid-depth. It
/// stays 1 while outer ≤ 0.94 and drops to 0 at 1.1. The vertical terms fade from y-5 to y+2 and
/// from y+height-2 to y+height+5.
/// </summary>
public float Weight(Vector3 p){float dx=Mathf.Abs(p.x-x)/(width+4),dz=Mathf.Abs(p.z-Front(p.y)-depth/2)/(depth/2+4);float outer=Mathf.Pow(Mathf.Pow(dx,3.5f)+Mathf.Pow(dz,3.5f),1f/3.5f);float w=Smooth((1.1f-outer)/.16f)*Smooth((p.y-y+5)/7)*Smooth((y+height+5-p.y)/7);
// Portals come in pairs (0,1) and (2,3); the catalog rejects pairs closer than 2 units across, so
// len is never zero here.
for(int k=0;k<4;k+=2){Vector3 a=portals[k],b=portals[k+1],ab=b-a;float len=new Vector2(ab.x,ab.z).magnitude,along=Vector3.Dot(p-a,ab/len),tt=Mathf.Clamp01(along/len);
// lateral is the horizontal distance from the portal line, and H is the height above the floor
// interpolated along it. M is the corridor half-width, narrowing from mouth at the first point to
// throat at the second, plus 4.
float lateral=Mathf.Abs((p.x-a.x)*-(ab.z/len)+(p.z-a.z)*(ab.x/len));float H=p.y-Mathf.Lerp(a.y,b.y,tt),M=Mathf.Lerp(mouth,throat,tt)+4;
// Each corridor fades over ±3 of M sideways and between 3 and 8 below or 6 and 11 above the floor.
// The first pair fades in 8–20 units from its start, and the second pair fades in the same way
// near its end. Beyond either endpoint the weight falls to 0 within 5 units. The final weight is
// the maximum of the body and both corridors.
float pw=Smooth((M+3-lateral)/6)*Smooth((11-H)/5)*Smooth((H+8)/5)*(k==0?Smooth((along-8)/12):Smooth((len-along-8)/12));w=Mathf.Max(w,pw*Smooth((along+5)/5)*Smooth((len+5-along)/5));}
return w;}}

public sealed class SwarmSite{public int id,room;public Vector3 position,normal;public float interval,phase,duration;}
public sealed class SwarmCatalog{public int seed;public Chamber[] rooms;public SwarmSite[] sites;
/// <summary>
/// Called with min equal to max, this demands an exact value, such as an id equal to its index or
/// exactly 17 front samples.
/// </summary>
static int Count(BinaryReader r,int min,int max){int n=r.ReadInt32();if(n<min||n>max)throw new InvalidDataException("Invalid swarm catalog count");return n;}
static float Number(BinaryReader r){float n=r.ReadSingle();if(!SwarmClock.Finite(n)||Math.Abs(n)>20000)throw new InvalidDataException("Invalid swarm catalog number");return n;}
static Vector3 Point(BinaryReader r){return new Vector3(Number(r),Number(r),Number(r));}
public static SwarmCatalog Read(byte[] bytes){
if(bytes==null||bytes.Length>10000)throw new InvalidDataException("Invalid swarm catalog size");
// Short input fails inside BinaryReader with an end-of-stream exception rather than
// InvalidDataException.
using(var s=new MemoryStream(bytes))using(var r=new BinaryReader(s)){if(r.ReadUInt32()!=0x4742_4650u||r.ReadInt32()!=2)throw new InvalidDataException("Unknown swarm catalog");
var c=new SwarmCatalog{seed=r.ReadInt32()};c.rooms=new Chamber[Count(r,2,2)];
for(int i=0;i<c.rooms.Length;i++){var ch=new Chamber{id=Count(r,i,i),x=Number(r),y=Number(r),height=Number(r),width=Number(r),depth=Number(r),
mouth=Number(r),throat=Number(r),front=new float[Count(r,17,17)],portals=new Vector3[4]};if(ch.height<80||ch.height>110||ch.width<25||ch.width>45||ch.depth<45||ch.depth>80||ch.mouth<10||ch.mouth>25||ch.throat<5||ch.throat>20)throw new InvalidDataException("Invalid swarm chamber");
// Each portal pair must be at least 2 units apart horizontally, because Chamber.Weight divides by
// that distance.
for(int j=0;j<ch.front.Length;j++)ch.front[j]=Number(r);for(int j=0;j<4;j++)ch.portals[j]=Point(r);for(int j=0;j<4;j+=2)if(new Vector2(ch.portals[j+1].x-ch.portals[j].x,ch.portals[j+1].z-ch.portals[j].z).sqrMagnitude<4)throw new InvalidDataException("Degenerate swarm portal");c.rooms[i]=ch;}
c.sites=new SwarmSite[Count(r,8,12)];var counts=new int[2];
for(int i=0;i<c.sites.Length;i++){var site=new SwarmSite{id=Count(r,i,i),room=Count(r,0,1),position=Point(r),normal=Point(r),interval=Number(r),phase=Number(r),duration=Number(r)};
// These timing checks imply SwarmClock's constructor conditions when interval, phase and duration
// are used as period, phase and duration. The position check uses the room's padded Bounds.
if(site.normal.sqrMagnitude<.98f||site.normal.sqrMagnitude>1.02f||site.interval<8||site.interval>40||site.phase<0||site.phase>=site.interval||site.duration<1||site.duration>8||site.interval<=site.duration||!c.rooms[site.room].Bounds.Contains(site.position))throw new InvalidDataException("Invalid swarm site");
c.sites[i]=site;counts[site.room]++;}
// Each of the two rooms needs at least 4 sites, and trailing bytes are rejected.
if(counts[0]<4||counts[1]<4||s.Position!=s.Length)throw new InvalidDataException("Incomplete swarm catalog");
return c;}}
/// <summary>
/// The highest weight over all chambers is returned, and it is 0 far from every chamber.
/// </summary>
public float Weight(Vector3 p){float best=0;foreach(var r in rooms)best=Mathf.Max(best,r.Weight(p));return best;}}

public sealed class SwarmVisuals:IDisposable{
public sealed class Swarm{public SwarmSite site;public GameObject node;public ParticleSystem particles;public Light light;public ElectricRibbon discharge;public float pulse,arcUntil;public Vector3 arcTarget;public Func<Vector3> arcEndpoint;public Vector3[] strikePoints;public readonly ParticleSystem.Particle[] points=new ParticleSystem.Particle[144];public ParticleSystemRenderer renderer;public ElectricRibbon[] sparks;}
readonly Swarm[] swarms;readonly Material material;readonly SwarmSettings settings;float nextParticles;Swarm shadowOwner;
public int ActiveBurstLights{get;private set;}public Swarm[] Swarms{get{return swarms;}}public int ActiveLights{get;private set;}
/// <summary>
/// An owned copy of the template is shared by every particle renderer and ribbon, and Dispose
/// releases it.
/// </summary>
public SwarmVisuals(Transform frame,SwarmCatalog catalog,Material template,SwarmSettings values){settings=values;material=new Material(template){name="PF_CaveBugParticles_Owned",hideFlags=HideFlags.HideAndDontSave};material.SetColor("_BaseColor",Color.white);
// Swarms are stored by site id, which relies on the catalog's id-equals-index rule.
swarms=new Swarm[catalog.sites.Length];foreach(var s in catalog.sites){var node=new GameObject("PF_ElectricalSwarm_"+s.id.ToString("D2"));node.transform.SetParent(frame,false);node.transform.localPosition=s.position;
// Emission is off, so particles exist only when Tick writes them with SetParticles.
var ps=node.AddComponent<ParticleSystem>();var main=ps.main;main.playOnAwake=false;main.loop=true;main.startSpeed=0;main.startLifetime=2;main.maxParticles=144;main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate;main.simulationSpace=ParticleSystemSimulationSpace.Local;
var emission=ps.emission;emission.enabled=false;var shape=ps.shape;shape.enabled=false;var collision=ps.collision;collision.enabled=false;var renderer=ps.GetComponent<ParticleSystemRenderer>();renderer.sharedMaterial=material;
renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;renderer.renderMode=ParticleSystemRenderMode.Billboard;ps.Play();
// The light starts disabled, and Tick enables it by distance to the observer.
var lt=node.AddComponent<Light>();lt.type=LightType.Point;lt.range=settings.faintLightRadius;lt.intensity=settings.faintLightIntensity;lt.color=new Color(.48f,.56f,1);lt.shadows=LightShadows.Hard;lt.renderMode=LightRenderMode.ForcePixel;lt.enabled=false;
var arc=new GameObject("DischargeArc");arc.transform.SetParent(node.transform,false);var ribbon=arc.AddComponent<ElectricRibbon>();ribbon.sharedMaterial=material;ribbon.widthMultiplier=.055f;ribbon.startColor=new Color(.55f,.68f,1);ribbon.endColor=Color.white;ribbon.enabled=false;
var sparks=new ElectricRibbon[4];
for(int k=0;k<sparks.Length;k++){var sp=new GameObject("CloudSpark_"+k);sp.transform.SetParent(node.transform,false);var spark=sp.AddComponent<ElectricRibbon>();spark.sharedMaterial=material;spark.widthMultiplier=.035f;spark.startColor=new Color(.48f,.6f,1);spark.endColor=Color.white;spark.enabled=false;sparks[k]=spark;}
swarms[s.id]=new Swarm{site=s,node=node,particles=ps,renderer=renderer,light=lt,discharge=ribbon,sparks=sparks};}}
/// <summary>
/// The arc lasts 0.48 s. While it lasts, the endpoint callback is re-evaluated every Tick, so the
/// arc follows a moving body.
/// </summary>
public void Strike(int id,Func<Vector3> bodyCenter){if(bodyCenter==null)throw new ArgumentNullException("bodyCenter");var s=swarms[id];s.arcUntil=Time.time+.48f;s.arcEndpoint=bodyCenter;RenderStrike(s);}
/// <summary>
/// The random offset scales with sin(t·π), so it is largest mid-arc, and the ends are pinned
/// exactly to a and b.
/// </summary>
static Vector3[] Arc(Vector3 a,Vector3 b,int count,float amount,float phase){var points=new Vector3[count];for(int k=0;k<count;k++){float t=k/(float)(count-1),bow=Mathf.Sin(t*Mathf.PI)*amount;
points[k]=Vector3.Lerp(a,b,t)+new Vector3(Mathf.Sin(k*15.3f+phase),Mathf.Sin(k*23.1f+phase*.93f),Mathf.Cos(k*19.7f+phase*.97f))*bow;}points[0]=a;points[count-1]=b;return points;}
/// <summary>
/// With no callback, the last stored target is reused.
/// </summary>
static void RenderStrike(Swarm s){var a=s.node.transform.position;var b=s.arcEndpoint!=null?s.arcEndpoint():s.arcTarget;s.arcTarget=b;
s.strikePoints=Arc(a,b,13,.32f,Time.time*40);s.discharge.SetPositions(s.strikePoints);s.discharge.enabled=true;}
static void CloudSparks(Swarm s,double elapsed,bool visible){
// At pulse above 0.1, all four sparks show for 75% of each 0.18 s window. Otherwise, two sparks
// show for 30% of each 0.45 s window. The per-site and per-spark offsets stagger these windows.
float time=(float)elapsed,interval=s.pulse>.1f?.18f:.45f;int count=s.pulse>.1f?s.sparks.Length:2;
for(int k=0;k<s.sparks.Length;k++){var spark=s.sparks[k];float slot=time+s.site.id*.131f+k*.083f;
if(!visible||k>=count||Mathf.Repeat(slot/interval,1)>=(s.pulse>.1f?.75f:.3f)){spark.enabled=false;continue;}
// seed is constant within one window, so a spark keeps the same shape until the window changes.
float seed=Mathf.Floor(slot/interval),phase=seed*2.17f+s.site.id*11.3f+k*5.7f,radius=1.7f;
Vector3 start=new Vector3(Mathf.Sin(phase),Mathf.Cos(phase*1.31f),Mathf.Sin(phase*.73f)).normalized*radius;
Vector3 end=new Vector3(Mathf.Sin(phase+2.1f),Mathf.Cos(phase*1.17f+1.8f),Mathf.Sin(phase*.91f-2f)).normalized*radius;
// The points are built around the node in local space and converted to world positions.
Vector3[] points=Arc(start,end,7,.16f,phase);for(int j=0;j<points.Length;j++)points[j]=s.node.transform.TransformPoint(points[j]);
spark.widthMultiplier=s.pulse>.1f?.05f:.035f;spark.SetPositions(points);spark.enabled=true;}}
public void Tick(Transform frame,SwarmClock[] clocks,double elapsed,Vector3 observer){
// Particle and spark writes are throttled to once per 0.05 s of unscaled time, independent of time
// scale.
bool writeParticles=Time.unscaledTime>=nextParticles;if(writeParticles)nextParticles=Time.unscaledTime+.05f;
ActiveLights=0;ActiveBurstLights=0;
foreach(var s in swarms){s.pulse=(float)clocks[s.site.id].Pulse(elapsed);float sqr=(s.node.transform.position-observer).sqrMagnitude;
bool inRange=sqr<settings.visualDistance*settings.visualDistance;s.renderer.enabled=inRange;
if(inRange&&writeParticles){for(int i=0;i<s.points.Length;i++){
// The golden-angle offset spreads particles around the cloud. Each wander vector is clamped to
// length 1 and then scaled to a radius of 1.4–2.2.
float t=Time.time,offset=s.site.id*19.17f+i*2.399963f,speed=.65f+(i%7)*.13f;Vector3 wander=new Vector3(Mathf.Sin(t*speed+offset),Mathf.Sin(t*speed*.73f+offset*1.7f),Mathf.Cos(t*speed*.83f+offset*1.3f));wander=Vector3.ClampMagnitude(wander,1)*(1.4f+(i%5)*.2f);
float flicker=.85f+.15f*Mathf.Sin(t*(2+i%4)+offset);s.points[i].position=wander;s.points[i].startSize=Mathf.Lerp(.09f,.23f,s.pulse)*(.7f+(i%4)*.15f);
// Resetting the remaining lifetime to 2 s on every write keeps particles alive between writes.
s.points[i].startColor=new Color(Mathf.Lerp(.62f,.85f,s.pulse),Mathf.Lerp(.70f,.91f,s.pulse),1,Mathf.Lerp(.65f,.95f,s.pulse)*flicker);s.points[i].startLifetime=2;s.points[i].remainingLifetime=2;}
s.particles.SetParticles(s.points,s.points.Length);}
// Each frame first resets every light to its faint, shadowless state. The burst loop below
// overrides only lit swarms that are pulsing.
bool lit=sqr<settings.lightCullDistance*settings.lightCullDistance;s.light.enabled=lit;s.light.range=settings.faintLightRadius;
s.light.intensity=settings.faintLightIntensity;s.light.color=new Color(.58f,.66f,1);s.light.shadows=LightShadows.None;if(s.light.enabled)ActiveLights++;
if(inRange&&writeParticles)CloudSparks(s,elapsed,true);
else if(!inRange){foreach(var spark in s.sparks)spark.enabled=false;}
// When the arc expires, the callback is dropped, but arcTarget keeps the last endpoint.
if(Time.time<s.arcUntil)RenderStrike(s);else if(s.discharge.enabled){s.discharge.enabled=false;s.arcEndpoint=null;}}
// The shadow owner is kept while it stays lit and pulsing. Otherwise, the nearest lit, pulsing
// swarm takes over, so at most one light casts soft shadows.
if(shadowOwner==null||!shadowOwner.light.enabled||shadowOwner.pulse<=.001f)shadowOwner=swarms.Where(s=>s.light.enabled&&s.pulse>.001f).OrderBy(s=>(s.node.transform.position-observer).sqrMagnitude).FirstOrDefault();
// The breath factor varies intensity by at most 1.5% of the pulse, offset by the site's phase.
foreach(var s in swarms.Where(s=>s.light.enabled&&s.pulse>.001f)){float breath=1+.015f*Mathf.Sin(Time.time*3.2f+s.site.phase)*s.pulse;
s.light.range=Mathf.Lerp(settings.faintLightRadius,settings.burstLightRadius,s.pulse);s.light.intensity=Mathf.Lerp(settings.faintLightIntensity,settings.burstLightIntensity,s.pulse)*breath;
s.light.color=Color.Lerp(new Color(.58f,.66f,1),new Color(.83f,.88f,1),s.pulse);s.light.shadows=s==shadowOwner?LightShadows.Soft:LightShadows.None;s.light.shadowStrength=s.pulse;ActiveBurstLights++;}}
/// <summary>
/// Destroy is deferred and is used during play, and DestroyImmediate is used outside play mode.
/// </summary>
static void Release(UnityEngine.Object value){if(Application.isPlaying)UnityEngine.Object.Destroy(value);else UnityEngine.Object.DestroyImmediate(value);}
/// <summary>
/// Outside play mode, meshes on child MeshFilters are released before their node is destroyed.
/// </summary>
public void Dispose(){foreach(var s in swarms)if(s!=null&&s.node){if(!Application.isPlaying)foreach(var f in s.node.GetComponentsInChildren<MeshFilter>())if(f.sharedMesh)Release(f.sharedMesh);Release(s.node);}if(material)Release(material);}}}
