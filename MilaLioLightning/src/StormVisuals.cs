/*
 * Draws the storm's lightning on the client: sky bolts that hit trees, zaps from a tree to a
 * character, and ongoing arcs, sparks, crackle and a violet tint on trees that hold charge. All
 * effects share one unlit material and two generated audio clips, which Ensure builds lazily;
 * nothing is drawn until the shader is found. Strike and TransferStrike create short-lived
 * Transient entries. Get creates one Charged entry per tree id. Tick must run every frame: it
 * fades or re-aims transients, destroys expired ones, and creates, refreshes, hides or disposes
 * per-tree effects based on each tree's displayed charge. Clear and Dispose tear everything down
 * and restore the foliage.
 */
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
namespace MilaLioLightning {
 public sealed class StormVisuals:System.IDisposable {
  /// <summary>
  /// nextFind is the unscaled time before which Ensure will not search for the shader again.
  /// material also serves as the ready flag, tested through Unity object truthiness.
  /// </summary>
  Transform parent; StormTrial.Settings settings; Material material; AudioClip thunder,crackle; float nextFind;
  public bool Ready=>material;
  /// <summary>
  /// Per-tree effects keyed by tree id. An entry exists only while the tree shows charge, after it
  /// was first in view or was struck.
  /// </summary>
  readonly System.Collections.Generic.Dictionary<int,Charged>charged=new();
  /// <summary>
  /// Strike and transfer effects still running; Tick removes an entry once its end time passes or
  /// its node is gone.
  /// </summary>
  readonly System.Collections.Generic.List<Transient>transient=new();
  /// <summary>
  /// Unseeded generator for jitter that varies per call; bolt and zap shapes use generators seeded
  /// from their inputs instead.
  /// </summary>
  readonly System.Random random=new();
  /// <summary>
  /// One timed effect. With transfer set, the lines are re-aimed each frame from
  /// sourceTree/sourceLocal to target/targetLocal (or fallbackTarget). Otherwise the lines fade
  /// from baseStarts/baseEnds, which run parallel to lines.
  /// </summary>
  sealed class Transient{public GameObject node;public float end;public float start;public ElectricRibbon[]lines;public Light light;public bool transfer;public Transform target,sourceTree;public Vector3 sourceLocal,targetLocal,fallbackTarget;public int seed;public Color[]baseStarts,baseEnds;}
  /// <summary>
  /// Holds ten ribbons (0–7 bark, 8–9 crown), a manually emitted spark system, a crackle source,
  /// and two property blocks so the tint can be undone. tintAmount starts at -1, so the first Tint
  /// call always applies.
  /// </summary>
  sealed class Charged:System.IDisposable { public StormTrial.Tree tree;public GameObject node;public ElectricRibbon[]arcs;public ParticleSystem sparks;public AudioSource audio;public float nextSpark,sparkUntil,nextCrackle,chargeVisibleAfter;Color originalColor;readonly MaterialPropertyBlock original=new();readonly MaterialPropertyBlock tint=new();float tintAmount=-1;
   public Charged(StormTrial.Tree t,Transform parent,Material material){
    // Tick skips a new entry for .12 s, so its arcs and tint appear only after that delay.
    tree=t;chargeVisibleAfter=Time.time+.12f;
    node=new GameObject("PF_ChargedTree_"+t.id);node.transform.SetParent(parent,false);
    // Tick relies on this split: indices below 8 are drawn by Arc, the rest by CrownArc.
    arcs=new ElectricRibbon[10];for(int i=0;i<arcs.Length;i++)arcs[i]=StormVisuals.Line(node.transform,material,i<8?.095f:.13f,(i<8?"BarkArc_":"CrownArc_")+i);
    var s=new GameObject("CoronaSparks");s.transform.SetParent(node.transform,false);sparks=s.AddComponent<ParticleSystem>();
    var main=sparks.main;main.playOnAwake=false;main.loop=true;main.simulationSpace=ParticleSystemSimulationSpace.World;
    main.startLifetime=.25f;main.startSize=.08f;main.startSpeed=0;main.maxParticles=192;
    // Emission and shape are off, so particles come only from explicit Emit calls; world
    // simulation space leaves emitted sparks where they spawned.
    var emis=sparks.emission;emis.enabled=false;var shape=sparks.shape;shape.enabled=false;var col=sparks.collision;col.enabled=false;
    var ren=sparks.GetComponent<ParticleSystemRenderer>();ren.sharedMaterial=material;ren.renderMode=ParticleSystemRenderMode.Stretch;ren.lengthScale=1.1f;ren.velocityScale=.04f;
    ren.shadowCastingMode=ShadowCastingMode.Off;ren.receiveShadows=false;sparks.Play();
    var a=new GameObject("TreeCrackleAudio");a.transform.SetParent(node.transform,false);audio=a.AddComponent<AudioSource>();
    audio.playOnAwake=false;audio.spatialBlend=1;audio.rolloffMode=AudioRolloffMode.Logarithmic;audio.minDistance=2;audio.maxDistance=16;
    // Both blocks start from the renderer's current overrides. original stays untouched for
    // Dispose, and tint is edited by Tint. originalColor comes from the shared material.
    tree.foliage.GetPropertyBlock(original);tree.foliage.GetPropertyBlock(tint);originalColor=tree.foliage.sharedMaterial.GetColor("_BaseColor");
   }
   /// <summary>
   /// Blends toward violet by amount (Tick passes .45 to .85, so .45 moves 45% of the way). Changes
   /// under .01 are ignored, so the block is not re-applied every frame.
   /// </summary>
   public void Tint(float amount){if(Mathf.Abs(tintAmount-amount)<.01f)return;tintAmount=amount;tint.SetColor("_BaseColor",Color.Lerp(originalColor,new Color(.4f,.32f,.62f,1),amount));if(tree.foliage)tree.foliage.SetPropertyBlock(tint);}
   /// <summary>
   /// Restoring the captured block removes the tint; a destroyed foliage renderer is skipped.
   /// </summary>
   public void Dispose(){if(tree.foliage)tree.foliage.SetPropertyBlock(original);if(node)Object.Destroy(node);}
  }
  public StormVisuals(Transform root,StormTrial.Settings settings){parent=root;this.settings=settings;Ensure();}
  bool Ensure(){
   // Once built, returns at once; otherwise it retries at most once per unscaled second, so a
   // missing shader does not cost a search every frame.
   if(material)return true;if(Time.unscaledTime<nextFind)return false;nextFind=Time.unscaledTime+1;
   // If Shader.Find returns null, every loaded Shader object is scanned for the same name.
   var shader=Shader.Find("FirstRidge/CampfireParticle")??Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s=>s&&s.name=="FirstRidge/CampfireParticle");
   if(!shader||!shader.isSupported)return false;
   // HideAndDontSave keeps the material out of the hierarchy and saving, so Dispose must destroy
   // it. Queue 3100 draws it after the default transparent queue of 3000.
   material=new Material(shader){name="PF_Lightning_Unlit_Runtime",hideFlags=HideFlags.HideAndDontSave};material.SetColor("_BaseColor",Color.white);material.renderQueue=3100;
   float[]samples=StormPresentation.Thunder(22050);thunder=AudioClip.Create("PF_Thunder_Heavy",samples.Length,1,22050,false);thunder.SetData(samples,0);
   crackle=NoiseClip("PF_Crackle",.15f,197,false);return true;
  }
  /// <summary>
  /// Builds a mono 22050 Hz clip, the same for a given seed. With low set, noise is smoothed (each
  /// value keeps 96% of the previous one) under a slow decay. Otherwise the difference of
  /// successive noise samples gives a bright hiss with a fast decay plus a bump near .06 s. Samples
  /// are clamped to ±.7; for example .15 s yields 3307 samples.
  /// </summary>
  static AudioClip NoiseClip(string name,float duration,int seed,bool low){
   int rate=22050;int n=(int)(duration*rate);float[]s=new float[n];var random=new System.Random(seed);float smooth=0,prev=0;
   for(int i=0;i<n;i++){float t=i/(float)rate;float noise=(float)random.NextDouble()*2-1;smooth=smooth*.96f+noise*.04f;
    float env=low?Mathf.Exp(-t*3)*Mathf.Min(1,t*120):Mathf.Exp(-t*35)+.4f*Mathf.Exp(-Mathf.Abs(t-.06f)*180);
    s[i]=Mathf.Clamp((low?smooth*2.8f+noise*.15f*Mathf.Exp(-t*35):(noise-prev)*.22f)*env,-.7f,.7f);prev=noise;}
   var clip=AudioClip.Create(name,n,1,rate,false);clip.SetData(s,0);return clip;
  }
  /// <summary>
  /// Only a ribbon named WhiteCore gets sorting order 1, so it draws above its siblings. The colors
  /// set here are defaults that callers often overwrite.
  /// </summary>
  static ElectricRibbon Line(Transform parent,Material material,float width,string name){
   var node=new GameObject(name);node.transform.SetParent(parent,false);var line=node.AddComponent<ElectricRibbon>();
   line.sharedMaterial=material;line.widthMultiplier=width;line.sortingOrder=name=="WhiteCore"?1:0;
   line.startColor=new Color(.65f,.45f,1,1);line.endColor=new Color(.88f,.9f,1,1);return line;
  }
  Charged Get(StormTrial.Tree tree){if(!charged.TryGetValue(tree.id,out var fx)){fx=new Charged(tree,parent,material);charged.Add(tree.id,fx);}return fx;}
  /// <summary>
  /// Uniform from a up to b using the shared generator. Rand gives a point in the cube from -1 to 1
  /// on each axis, not a unit vector.
  /// </summary>
  float R(float a,float b)=>a+(b-a)*(float)random.NextDouble();
  Vector3 Rand()=>new(R(-1,1),R(-1,1),R(-1,1));
  /// <summary>
  /// The bolt shape depends only on serial and tree id, so the same pair always yields the same
  /// bolt; the spark burst is not seeded.
  /// </summary>
  public void Strike(StormTrial.Tree tree,int serial){
   if(!Ensure())return;
   var seeded=new System.Random(serial*104729+tree.id*7919);
   // The start sits 150 units above the strike point, offset up to ±12 on x and ±9 on z.
   Vector3 target=tree.strike;var points=new Vector3[23];Vector3 start=target+new Vector3((float)(seeded.NextDouble()-.5)*24,150,(float)(seeded.NextDouble()-.5)*18);
   // Jitter scales with sin(f·π)·6: zero at both ends and up to ±6 horizontally at the midpoint.
   for(int i=0;i<points.Length;i++){float f=i/(float)(points.Length-1);float wander=Mathf.Sin(f*Mathf.PI)*6;
    points[i]=Vector3.Lerp(start,target,f)+new Vector3((float)(seeded.NextDouble()*2-1)*wander,0,(float)(seeded.NextDouble()*2-1)*wander);}
   var node=new GameObject("PF_LightningStrike_"+serial);node.transform.SetParent(parent,false);
   var lines=new System.Collections.Generic.List<ElectricRibbon>();
   var violet=Line(node.transform,material,1.5f,"VioletBolt");violet.positionCount=points.Length;violet.SetPositions(points);violet.startColor=violet.endColor=new Color(.58f,.38f,1,.85f);lines.Add(violet);
   var core=Line(node.transform,material,.4f,"WhiteCore");core.positionCount=points.Length;core.SetPositions(points);core.startColor=core.endColor=new Color(.92f,.96f,1,1);lines.Add(core);
   for(int branch=0;branch<7;branch++){
    // Forks leave path points 3, 5, …, 15, inside the 23-point path. Each drops 10–28 units and
    // reaches up to ±19 sideways.
    int forkStart=3+branch*2;Vector3 origin=points[forkStart];
    Vector3 next=origin+new Vector3((float)(seeded.NextDouble()-.5)*38,-(10+18*(float)seeded.NextDouble()),(float)(seeded.NextDouble()-.5)*38);
    var branchPoints=new Vector3[7];
    for(int i=0;i<branchPoints.Length;i++)branchPoints[i]=Vector3.Lerp(origin,next,i/6f)+new Vector3((float)(seeded.NextDouble()-.5)*2,0,(float)(seeded.NextDouble()-.5)*2);
    var line=Line(node.transform,material,.18f,"Fork_"+branch);line.positionCount=branchPoints.Length;line.SetPositions(branchPoints);line.startColor=line.endColor=new Color(.76f,.72f,1,.85f);lines.Add(line);}
   // With reducedFlashes no light is created; Tick checks light before using it.
   Light light=null;if(!settings.reducedFlashes){
    var glow=new GameObject("CrownImpactLight");glow.transform.SetParent(node.transform,false);glow.transform.position=target;
    light=glow.AddComponent<Light>();light.type=LightType.Point;light.color=new Color(.65f,.55f,1);
    light.intensity=4.15f;light.range=28;light.shadows=LightShadows.None;}   
   var source=new GameObject("ThunderAudio");source.transform.SetParent(node.transform,false);var audio=source.AddComponent<AudioSource>();
   audio.transform.position=target;audio.playOnAwake=false;audio.spatialBlend=1;audio.minDistance=10;audio.maxDistance=150;audio.rolloffMode=AudioRolloffMode.Logarithmic;
   audio.PlayOneShot(thunder,.85f);
   // Base colors are copied per line, so Tick can scale alpha without losing the originals.
   transient.Add(new Transient{node=node,start=Time.time,end=Time.time+StormPresentation.Duration+.15f,lines=lines.ToArray(),light=light,
    baseStarts=lines.Select(l=>l.startColor).ToArray(),baseEnds=lines.Select(l=>l.endColor).ToArray()});
   // nextSpark of 0 lets the next visible Tick redraw the tree's arcs at once.
   var fx=Get(tree);Burst(fx,target,Vector3.up,64,.26f,new Color(.85f,.78f,1,1),.7f,2.5f,2);
   fx.sparkUntil=Time.time+.3f;fx.nextSpark=0;
  }
  /// <summary>
  /// Returns false only when the material is not ready. Endpoints are stored relative to the tree
  /// root and the target's transform, so the arc follows both as they move. fallbackTarget is used
  /// when there is no target or it is destroyed later.
  /// </summary>
  public bool TransferStrike(StormTrial.Tree tree,TransferStrike hit,Character target){
   if(!Ensure())return false;
   var source=new Vector3(hit.sx,hit.sy,hit.sz);var impact=new Vector3(hit.tx,hit.ty,hit.tz);
   var node=new GameObject("PF_TreeToPlayerZap_"+hit.seq);node.transform.SetParent(parent,false);
   var bolt=Line(node.transform,material,.62f,"VioletTransferBolt");bolt.startColor=bolt.endColor=new Color(.64f,.37f,1,.85f);
   var core=Line(node.transform,material,.18f,"WhiteCore");core.startColor=core.endColor=new Color(.95f,.98f,1,1);
   var sourceAt=new GameObject("DischargeSnap");sourceAt.transform.SetParent(node.transform,false);sourceAt.transform.position=source;
   var sourceAudio=sourceAt.AddComponent<AudioSource>();sourceAudio.playOnAwake=false;sourceAudio.spatialBlend=1;sourceAudio.minDistance=3;sourceAudio.maxDistance=28;
   sourceAudio.PlayOneShot(crackle,.65f);
   var impactNode=new GameObject("PlayerHitSparks");impactNode.transform.SetParent(node.transform,false);var impactSparks=impactNode.AddComponent<ParticleSystem>();
   var impactMain=impactSparks.main;impactMain.playOnAwake=false;impactMain.loop=false;impactMain.simulationSpace=ParticleSystemSimulationSpace.World;
   impactMain.maxParticles=32;impactMain.startSpeed=0;
   var impactEmission=impactSparks.emission;impactEmission.enabled=false;var impactShape=impactSparks.shape;impactShape.enabled=false;
   var impactRender=impactSparks.GetComponent<ParticleSystemRenderer>();impactRender.sharedMaterial=material;
   impactRender.shadowCastingMode=ShadowCastingMode.Off;impactRender.receiveShadows=false;
   impactSparks.Play();
   // Every third spark is white; positions scatter up to .25 units around the impact.
   for(int i=0;i<22;i++)impactSparks.Emit(new ParticleSystem.EmitParams{position=impact+Rand()*.25f,velocity=Rand()*R(1,4),startSize=R(.12f,.25f),startLifetime=R(.15f,.45f),startColor=i%3==0?Color.white:new Color(.72f,.45f,1,1)},1);
   var effect=new Transient{node=node,start=Time.time,end=Time.time+1.0f,lines=new[]{bolt,core},transfer=true,
    sourceTree=tree.root,sourceLocal=tree.root.InverseTransformPoint(source),target=target?target.transform:null,fallbackTarget=impact,seed=hit.seq};
   if(effect.target)effect.targetLocal=effect.target.InverseTransformPoint(impact);
   // Drawing at age 0 gives the lines positions before the first Tick.
   UpdateTransferArc(effect,0);transient.Add(effect);return true;
  }
  /// <summary>
  /// The seed mixes seq with age in 1/30 s steps, so the shape holds for each step and then jumps,
  /// and it repeats for the same seq and step. Without a source tree the start falls back to the
  /// node's position.
  /// </summary>
  void UpdateTransferArc(Transient effect,float age){
   var start=effect.sourceTree?effect.sourceTree.TransformPoint(effect.sourceLocal):effect.node.transform.position;
   var end=effect.target?effect.target.TransformPoint(effect.targetLocal):effect.fallbackTarget;
   var points=new Vector3[15];var seeded=new System.Random(effect.seed*7919+(int)(age*30));
   for(int i=0;i<points.Length;i++){float f=i/(float)(points.Length-1);float bow=Mathf.Sin(f*Mathf.PI)*.7f;
    points[i]=Vector3.Lerp(start,end,f)+(i==0||i==points.Length-1?Vector3.zero:new Vector3((float)seeded.NextDouble()*2-1,(float)seeded.NextDouble()*2-1,(float)seeded.NextDouble()*2-1)*bow);}
   // Under reducedFlashes the lines show until .38 s. Otherwise they flash twice, 0–.14 s and
   // .19–.38 s. After that they stay hidden until the effect ends at 1 s.
   bool on=settings.reducedFlashes?age<.38f:age<.14f||(age>.19f&&age<.38f);
   foreach(var line in effect.lines){line.positionCount=points.Length;line.SetPositions(points);line.enabled=on;}
  }
  /// <summary>
  /// Velocity follows normal at .4–1.2 plus a random push of .5–2, all times speed. Lifetime is
  /// .12–.4 s times lifetime, and every fourth spark is white.
  /// </summary>
  void Burst(Charged fx,Vector3 point,Vector3 normal,int count,float size,Color color,float spread=.25f,float speed=1,float lifetime=1){
   for(int i=0;i<count;i++){var p=new ParticleSystem.EmitParams{position=point+Rand()*spread,velocity=(normal*R(.4f,1.2f)+Rand()*R(.5f,2f))*speed,
    startLifetime=R(.12f,.4f)*lifetime,startSize=size*R(.7f,1.3f),startColor=i%4==0?Color.white:color};fx.sparks.Emit(p,1);}
  }
  /// <summary>
  /// anchors is read as rows of ten sectors. bands is 4–9 and lower+bands never exceeds 25, so at
  /// least 260 anchors are needed. The sector offset of -3 to 3 wraps mod 10. Example: bands 6,
  /// lower 3, sector 9, offset +2 gives anchors 39 and 91.
  /// </summary>
  void Arc(Charged fx,ElectricRibbon line){
   var anchors=fx.tree.variant.anchors;int bands=random.Next(4,10);int lower=random.Next(0,26-bands);int sector=random.Next(10);
   int otherSector=(sector+random.Next(-3,4)+10)%10;var a=anchors[lower*10+sector];var b=anchors[(lower+bands)*10+otherSector];
   // The arc bows outward along the first anchor's normal, from .08 at the ends to .08+bow at the
   // middle; only inner points get jitter.
   Vector3 ap=fx.tree.root.TransformPoint(a.p),bp=fx.tree.root.TransformPoint(b.p);var outward=fx.tree.root.TransformDirection(a.normal).normalized;
   float bow=R(.45f,1.25f);var points=new Vector3[11];
   for(int i=0;i<points.Length;i++){float t=i/(float)(points.Length-1);bool endpoint=i==0||i==points.Length-1;
    points[i]=Vector3.Lerp(ap,bp,t)+outward*(.08f+Mathf.Sin(t*Mathf.PI)*bow)+(endpoint?Vector3.zero:Rand()*.22f);}
   line.positionCount=points.Length;line.SetPositions(points);
  }
  void CrownArc(Charged fx,ElectricRibbon line){
   var bounds=fx.tree.foliage.bounds;Vector3 c=bounds.center,e=bounds.extents;
   // The arc follows an ellipse at 82% of the foliage's horizontal extents and spans .75–1.85
   // radians. Its height is -.15 to .55 of the vertical extent, plus a .2 hump.
   float start=R(0,Mathf.PI*2),length=R(.75f,1.85f),height=R(-.15f,.55f);var points=new Vector3[11];
   for(int i=0;i<points.Length;i++){float t=i/(float)(points.Length-1),angle=start+t*length;
    points[i]=c+new Vector3(Mathf.Cos(angle)*e.x*.82f,e.y*(height+Mathf.Sin(t*Mathf.PI)*.2f),Mathf.Sin(angle)*e.z*.82f)+
     (i==0||i==points.Length-1?Vector3.zero:Rand()*.25f);}
   line.positionCount=points.Length;line.SetPositions(points);
  }
  /// <summary>
  /// Main-camera frustum planes, computed at most once per frame and shared by all callers.
  /// </summary>
  static readonly Plane[] viewPlanes=new Plane[6];static int viewFrame=-1;static bool hasView;
  /// <summary>
  /// With no active main camera this returns true, so everything counts as in view.
  /// </summary>
  public static bool AmbientInView(Bounds bounds){if(viewFrame!=Time.frameCount){viewFrame=Time.frameCount;var c=Camera.main;hasView=c&&c.isActiveAndEnabled;if(hasView)GeometryUtility.CalculateFrustumPlanes(c,viewPlanes);}return !hasView||GeometryUtility.TestPlanesAABB(viewPlanes,bounds);}
  public void Tick(StormTrial.Tree[] trees,SharedState state,Character local,double now){
   if(!Ensure())return;
   // A copy is iterated because expired entries are removed inside the loop.
   foreach(var t in transient.ToArray()){
    if(!t.node||Time.time>=t.end){if(t.node)Object.Destroy(t.node);transient.Remove(t);continue;}
    float age=Time.time-t.start;
    if(t.transfer){UpdateTransferArc(t,age);continue;}
    float alpha=StormPresentation.BoltAlpha(age,settings.reducedFlashes);
    // Lines hide once alpha is .005 or below; otherwise each base color's alpha is scaled.
    for(int i=0;i<t.lines.Length;i++){var line=t.lines[i];if(!line)continue;line.enabled=alpha>.005f;
     var start=t.baseStarts[i];var end=t.baseEnds[i];start.a*=alpha;end.a*=alpha;line.startColor=start;line.endColor=end;}
    if(t.light)t.light.intensity=StormPresentation.LightStrength(age);
   }
   foreach(var tree in trees){
    float charge=tree.DisplayCharge(state);
    if(charge<=.000001f){if(charged.TryGetValue(tree.id,out var old)){old.Dispose();charged.Remove(tree.id);}continue;}
    // A tree is visible only with a local character within effectsDistance (compared squared), an
    // active root and foliage. It must then pass the frustum test on bounds that include the root
    // and are grown by 4 units.
    bool visible=local&&tree.root&&tree.root.gameObject.activeInHierarchy&&tree.foliage&&(local.Center-tree.root.position).sqrMagnitude<settings.effectsDistance*settings.effectsDistance;
    if(visible){var b=tree.foliage.bounds;b.Encapsulate(tree.root.position);b.Expand(4);visible=AmbientInView(b);}
    // Entries are created only for trees in view; an existing one is hidden, not removed, when the
    // tree leaves view.
    if(!charged.TryGetValue(tree.id,out var fx)){if(!visible)continue;fx=Get(tree);}
    if(Time.time<fx.chargeVisibleAfter)continue;
    // Half a strike's charge gives progress .5 and tint .65. Tint is applied before the visibility
    // check, so hidden trees keep their color.
    float progress=Mathf.Clamp01(charge/settings.chargePerStrike);
    fx.Tint(.45f+.4f*progress);
    if(fx.node.activeSelf!=visible)fx.node.SetActive(visible);
    if(!visible)continue;
    // Every .18–.34 s (.45–.75 s with reducedFlashes), all arcs are redrawn and 12 sparks fire at
    // a random anchor. The crackle is limited to once per .45–.85 s, at volume .12–.22 by
    // progress.
    if(Time.time>=fx.nextSpark){
     fx.nextSpark=Time.time+(settings.reducedFlashes?R(.45f,.75f):R(.18f,.34f));
     fx.sparkUntil=Time.time+(settings.reducedFlashes?.38f:.18f);
     for(int i=0;i<fx.arcs.Length;i++){if(i<8)Arc(fx,fx.arcs[i]);else CrownArc(fx,fx.arcs[i]);}
     var anchor=tree.variant.anchors[random.Next(tree.variant.anchors.Length)];
     Vector3 p=tree.root.TransformPoint(anchor.p),n=tree.root.TransformDirection(anchor.normal).normalized;
     Burst(fx,p,n,12,.18f,new Color(.72f,.53f,1,.95f),.45f,2,1.4f);
     if(charge>0&&Time.time>=fx.nextCrackle){
      fx.nextCrackle=Time.time+R(.45f,.85f);fx.audio.transform.position=p;fx.audio.PlayOneShot(crackle,.12f+.1f*progress);
     }
    }
    for(int i=0;i<fx.arcs.Length;i++){
     // Arcs 0, 1 and 8 stay on, pulsing between alpha .36 and .6 with a phase set by tree id and
     // index. The rest show at .98 only until sparkUntil.
     var line=fx.arcs[i];bool persistent=i==0||i==1||i==8;
     line.enabled=persistent||Time.time<fx.sparkUntil;
     float brightness=persistent?.48f+.12f*Mathf.Sin(Time.time*3+tree.id+i):.98f;
     line.startColor=new Color(.72f,.52f,1,brightness);
     line.endColor=new Color(.94f,.96f,1,brightness);
    }
   }
  }
  /// <summary>
  /// Dispose restores foliage; the material and clips are kept for reuse.
  /// </summary>
  public void Clear(){foreach(var fx in charged.Values)fx.Dispose();charged.Clear();foreach(var t in transient)if(t.node)Object.Destroy(t.node);transient.Clear();}
  /// <summary>
  /// Setting material to null makes Ready report false.
  /// </summary>
  public void Dispose(){Clear();if(material)Object.Destroy(material);if(thunder)Object.Destroy(thunder);if(crackle)Object.Destroy(crackle);material=null;}
 }
}
