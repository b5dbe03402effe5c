/*
 * Builds a private, darkened copy of the global `_LightMap` 3D light volume and swaps it in around
 * each frame render, then swaps the original back. Refresh copies the source volume and computes a
 * padded voxel box for every catalog room. It then runs the `DarkenCaves` kernel over those boxes.
 * UpdateIndirect feeds swarm and nearby light sources to the kernel and re-dispatches it. Begin
 * and End are hooked to the render pipeline's frame events. Begin saves and then changes the
 * ambience floor, the personal light, lantern tints and glow renderers, and End restores the saved
 * values; Dispose must run to unhook them and free the copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace RenbeBex {
 public sealed class CaveLighting:IDisposable {
  public Vector3 ViewerPosition;
  public Light[] FillLights, LanternLights;
  public Renderer[] LanternGlows;
  readonly List<LanternState> tintedLanterns=new List<LanternState>();
  readonly List<GlowState> hiddenGlows=new List<GlowState>();
  /// <summary>
  /// Takes the renderer on `glow` itself plus any descendant named "FakeLight", leaving out one on
  /// the fire's object. Null entries are dropped, including the direct renderer when `glow` is
  /// null, and duplicates are removed.
  /// </summary>
  public static Renderer[] FindLanternGlows(ParticleSystem glow,ParticleSystem fire,ParticleSystemRenderer[] descendants){var direct=glow?glow.GetComponent<ParticleSystemRenderer>():null;return (descendants??new ParticleSystemRenderer[0]).Concat(new[]{direct}).Where(r=>r&&(r==direct||r.name=="FakeLight")&&(!fire||r.gameObject!=fire.gameObject)).Distinct().Cast<Renderer>().ToArray();}
  struct GlowState{public Renderer renderer;public bool enabled;}
  struct LanternState{public Light light;public Color color;public bool temperature;public float intensity,range;public LightShadows shadows;public LightRenderMode mode;}
  readonly ComputeShader compute;
  readonly SwarmCatalog catalog;
  readonly Transform frame;
  struct Region{public int x,y,z,nx,ny,nz;}
  readonly List<Region> regions=new List<Region>();
  /// <summary>
  /// Array sizes are the budgets in UpdateIndirect: 12 swarms and 16 item lights.
  /// </summary>
  readonly Vector4[] swarmSources=new Vector4[12],swarmFill=new Vector4[12],itemSources=new Vector4[16],itemFill=new Vector4[16];
  /// <summary>
  /// `bound` is true only between a Begin that swapped the texture and the End that undoes it;
  /// `boundOriginal` and `boundMinimum` hold the values End puts back.
  /// </summary>
  RenderTexture map;Texture original,boundOriginal;float boundMinimum,darkness;bool bound,subscribed;
  double nextIndirect;int kernel;Matrix4x4 matrix;Vector4 grid;float spacing;
  public int LastItemFills{get;private set;}public int LastTintedLanterns{get;private set;}public int LastHiddenGlows{get;private set;}
  public int VoxelsChanged{get;private set;}
  public bool Ready=>map;public string SourceFormat{get;private set;}
  public float ViewerWeight;public Light PersonalLight;Light adjustedLight;bool personalWasEnabled;float personalIntensity,personalRange;Color personalColor;LightShadows personalShadows;LightRenderMode personalMode;
  readonly float restingIntensity,restingRadius,lanternIntensity,lanternRadius;
  /// <summary>
  /// Works on its own instance of the compute shader, so the parameters set here stay off the
  /// template. Subscribing here means Dispose must be called to unhook Begin and End.
  /// </summary>
  public CaveLighting(ComputeShader template,SwarmCatalog data,Transform authoringFrame,float level,float faintIntensity=.28f,float faintRadius=7f,float burstIntensity=3.2f,float burstRadius=36f){compute=UnityEngine.Object.Instantiate(template);catalog=data;frame=authoringFrame;darkness=level;restingIntensity=faintIntensity;restingRadius=faintRadius;lanternIntensity=burstIntensity;lanternRadius=burstRadius;RenderPipelineManager.beginFrameRendering+=Begin;RenderPipelineManager.endFrameRendering+=End;subscribed=true;}
  public bool Refresh(){
   if(!frame)return false;
   Texture source=Shader.GetGlobalTexture("_LightMap");
   // During a bound frame the global points at this copy, so the saved original is used as the
   // source.
   if(source==map)source=original;
   if(!source)return false;
   if(!(source is Texture3D nativeMap))throw new InvalidOperationException("Native cave lighting expects PEAK's Texture3D light volume.");
   Vector4 nativeOffset=Shader.GetGlobalVector("_GridOffset");float nativeSpacing=Shader.GetGlobalFloat("_RaySpacing");
   if(nativeSpacing<=0f||!SwarmClock.Finite(nativeSpacing))return false;
   // Nothing has changed: the source, the frame's transform, the grid offset and the spacing all
   // match the current copy, so it is kept.
   if(map&&source==original&&matrix==frame.localToWorldMatrix&&grid==nativeOffset&&spacing==nativeSpacing)return true;
   // Globals are restored before the old copy is freed so no shader keeps sampling a destroyed
   // texture.
   End(default,null);ReleaseMap();
   long elements=(long)nativeMap.width*nativeMap.height*nativeMap.depth;
   // The limit is 33,554,432 voxels; for example a 256×128×256 volume (8,388,608) passes.
   if(elements<=0||elements>32L*1024*1024)throw new InvalidOperationException("Native light volume exceeds the trial's 256 MB GPU-copy budget.");
   if(!SystemInfo.supportsComputeShaders||!SystemInfo.supports3DRenderTextures)throw new InvalidOperationException("Native cave-lighting trial requires compute and 3D render textures.");
   // Same size and format as the source, with random write so the kernel can write into the copy.
   var descriptor=new RenderTextureDescriptor(nativeMap.width,nativeMap.height){dimension=TextureDimension.Tex3D,volumeDepth=nativeMap.depth,graphicsFormat=nativeMap.graphicsFormat,enableRandomWrite=true,msaaSamples=1,mipCount=1,depthBufferBits=0};
   var copy=new RenderTexture(descriptor){name="PF_Cave_NativeLightVolume_Copy",filterMode=FilterMode.Trilinear,wrapMode=nativeMap.wrapMode,hideFlags=HideFlags.HideAndDontSave};
   if(!copy.Create()){Release(copy);throw new InvalidOperationException("Could not allocate private native light volume.");}
   map=copy;original=source;grid=nativeOffset;spacing=nativeSpacing;matrix=frame.localToWorldMatrix;SourceFormat=nativeMap.graphicsFormat.ToString();
   // The copy starts identical to the source, so voxels outside every region keep the original
   // lighting. A 3D texture copies one depth slice per element.
   for(int z=0;z<nativeMap.depth;z++)Graphics.CopyTexture(nativeMap,z,0,map,z,0);
   // The source is bound as the kernel's input and the copy as its output. Item and swarm counts
   // start at zero until UpdateIndirect fills them.
   kernel=compute.FindKernel("DarkenCaves");compute.SetTexture(kernel,"_NativeLightMap",nativeMap);compute.SetTexture(kernel,"_CaveLightMap",map);
   compute.SetMatrix("_WorldToAuthoring",frame.worldToLocalMatrix);compute.SetVector("_NativeOffset",nativeOffset);compute.SetFloat("_NativeSpacing",nativeSpacing);compute.SetFloat("_DarkLevel",darkness);compute.SetInts("_NativeDimensions",new[]{nativeMap.width,nativeMap.height,nativeMap.depth});compute.SetInt("_ItemCount",0);compute.SetVectorArray("_ItemSources",itemSources);compute.SetVectorArray("_ItemFill",itemFill);compute.SetInt("_SwarmCount",0);compute.SetVectorArray("_SwarmSources",swarmSources);compute.SetVectorArray("_SwarmFill",swarmFill);
   // Zero lets the next UpdateIndirect run at once.
   regions.Clear();nextIndirect=0;
   var rooms=new[]{new Vector4[2],new Vector4[2],new Vector4[34],new Vector4[8]};
   // Packs only the first two rooms: 17 front values and 4 portals each, giving arrays of 34 and
   // 8.
   for(int i=0;i<2;i++){var room=catalog.rooms[i];rooms[0][i]=new Vector4(room.x,room.y,room.height,room.width);rooms[1][i]=new Vector4(room.depth,room.mouth,room.throat);for(int j=0;j<17;j++)rooms[2][i*17+j]=new Vector4(room.front[j],0,0,0);for(int j=0;j<4;j++)rooms[3][i*4+j]=room.portals[j];}
   compute.SetVectorArray("_RoomsA",rooms[0]);compute.SetVectorArray("_RoomsB",rooms[1]);compute.SetVectorArray("_Fronts",rooms[2]);compute.SetVectorArray("_Portals",rooms[3]);
   VoxelsChanged=0;
   foreach(Chamber room in catalog.rooms){
     Bounds b=room.Bounds;Vector3 min=new Vector3(float.PositiveInfinity,float.PositiveInfinity,float.PositiveInfinity),max=-min;
     // Bits of i choose min or max per axis; i=5 (binary 101) gives max x, min y, max z.
     // Transforming all eight corners gives a world box that still holds a rotated room.
     for(int i=0;i<8;i++){Vector3 corner=new Vector3((i&1)==0?b.min.x:b.max.x,(i&2)==0?b.min.y:b.max.y,(i&4)==0?b.min.z:b.max.z);Vector3 p=frame.TransformPoint(corner);min=Vector3.Min(min,p);max=Vector3.Max(max,p);}
     // Converts world units to voxel units. With offset 0 and spacing 2, x=10.5 becomes 5.25, so
     // x0 becomes floor(5.25)-1=4 and x1 becomes ceil(5.25)+1=7, one voxel of padding on each
     // side.
     min=(min-(Vector3)nativeOffset)/nativeSpacing;max=(max-(Vector3)nativeOffset)/nativeSpacing;
     int x0=Mathf.Clamp(Mathf.FloorToInt(min.x)-1,0,nativeMap.width-1),y0=Mathf.Clamp(Mathf.FloorToInt(min.y)-1,0,nativeMap.height-1),z0=Mathf.Clamp(Mathf.FloorToInt(min.z)-1,0,nativeMap.depth-1);
     int x1=Mathf.Clamp(Mathf.CeilToInt(max.x)+1,0,nativeMap.width-1),y1=Mathf.Clamp(Mathf.CeilToInt(max.y)+1,0,nativeMap.height-1),z1=Mathf.Clamp(Mathf.CeilToInt(max.z)+1,0,nativeMap.depth-1);
     // The bounds are inclusive, hence +1. Overlapping rooms are counted twice in VoxelsChanged.
     int nx=x1-x0+1,ny=y1-y0+1,nz=z1-z0+1;regions.Add(new Region{x=x0,y=y0,z=z0,nx=nx,ny=ny,nz=nz});VoxelsChanged+=nx*ny*nz;
   }
   Dispatch();
   return true;
  }
  void Dispatch(){
   // Rounds up to whole blocks of 8, 8 and 4 voxels; nx=10 gives (10+7)/8=2 groups. Every region
   // is redrawn from the unchanged source on each call.
   foreach(Region r in regions){compute.SetInts("_RegionStart",new[]{r.x,r.y,r.z});compute.SetInts("_RegionSize",new[]{r.nx,r.ny,r.nz});compute.Dispatch(kernel,(r.nx+7)/8,(r.ny+7)/8,(r.nz+3)/4);}
  }
  public bool UpdateIndirect(SwarmVisuals effects,double now,bool force=false){
   // Runs at most once per 0.05 of `now` unless `force` is set.
   if(!Ready||effects==null||!force&&now<nextIndirect)return false;nextIndirect=now+.05;
   var swarms=effects.Swarms;
   if(swarms.Length>12)throw new InvalidOperationException("Swarm fill-light budget exceeded");
   for(int i=0;i<swarms.Length;i++){var s=swarms[i];float pulse=s.pulse;Vector3 local=frame.InverseTransformPoint(s.node.transform.position);
    // The radius goes from 14 at pulse 0 to 44 at pulse 1; pulse 0.5 gives 29.
    swarmSources[i]=new Vector4(local.x,local.y,local.z,Mathf.Lerp(14,44,pulse));
    // Scaled against the constructor defaults, so with defaults the fill runs from 0.02 to 0.16.
    swarmFill[i]=new Vector4(.58f,.66f,1,Mathf.Lerp(.02f*restingIntensity/.28f,.16f*lanternIntensity/3.2f,pulse));
   }
   int itemCount=0;
   var lanterns=LanternLights??new Light[0];
   // Keeps the 16 usable lights nearest the viewer, checking lanterns before fill lights. The
   // room-weight test below can leave fewer than 16.
   foreach(Light light in lanterns.Concat(FillLights??new Light[0]).Where(l=>l&&l.enabled&&l.gameObject.activeInHierarchy&&l.intensity>0).Distinct().OrderBy(l=>(l.transform.position-ViewerPosition).sqrMagnitude).Take(16)){
    Vector3 local=frame.InverseTransformPoint(light.transform.position);if(catalog.Weight(local)<=.05f)continue;
    // The range loses a margin of 1.733 voxel spacings and is then scaled into authoring units by
    // the frame's x scale. Range 10, spacing 1 and scale 1 give 8.267; lights left with 0.1 or
    // less are skipped.
    float cast=(light.range-spacing*1.733f)/Mathf.Max(.001f,frame.lossyScale.x);if(cast<=.1f)continue;
    Color color=lanterns.Contains(light)?ItemLampAPI.Tint(light):light.color;
    itemSources[itemCount]=new Vector4(local.x,local.y,local.z,cast);
    // Intensity 2 gives 0.05; anything from 4 upward is capped at 0.1.
    itemFill[itemCount]=new Vector4(color.r,color.g,color.b,Mathf.Clamp(light.intensity*.025f,0,.1f));
    itemCount++;
   }
   LastItemFills=itemCount;
   compute.SetInt("_ItemCount",itemCount);compute.SetVectorArray("_ItemSources",itemSources);compute.SetVectorArray("_ItemFill",itemFill);
   compute.SetInt("_SwarmCount",swarms.Length);compute.SetVectorArray("_SwarmSources",swarmSources);compute.SetVectorArray("_SwarmFill",swarmFill);
   Dispatch();return true;
  }
  void Begin(ScriptableRenderContext context,Camera[] cameras){
  LastTintedLanterns=0;LastHiddenGlows=0;if(!Ready||!frame||!frame.gameObject.activeInHierarchy)return;
  // An unmatched Begin is closed first so its saved values are not overwritten.
  if(bound)End(context,cameras);Texture current=Shader.GetGlobalTexture("_LightMap");
  // The swap happens only while the global still holds the original this copy was built from. The
  // floor moves toward min(current, 0.008) by ViewerWeight; weight 1 with a floor of 0.02 gives
  // 0.008.
  if(current!=original)return;boundOriginal=current;boundMinimum=Shader.GetGlobalFloat("_AmbienceMin");bound=true;Shader.SetGlobalTexture("_LightMap",map);Shader.SetGlobalFloat("_AmbienceMin",Mathf.Lerp(boundMinimum,Mathf.Min(boundMinimum,.008f),ViewerWeight));
  if(ViewerWeight>.5f&&PersonalLight){
    // Every field changed below is saved first so End can restore it.
    adjustedLight=PersonalLight;personalWasEnabled=adjustedLight.enabled;personalIntensity=adjustedLight.intensity;personalRange=adjustedLight.range;personalColor=adjustedLight.color;personalShadows=adjustedLight.shadows;personalMode=adjustedLight.renderMode;
    adjustedLight.intensity=restingIntensity;adjustedLight.range=restingRadius;adjustedLight.color=new Color(.58f,.66f,1);adjustedLight.shadows=LightShadows.None;adjustedLight.renderMode=LightRenderMode.ForcePixel;adjustedLight.enabled=true;
  }
  // Only lanterns lit and active inside a room are changed, and the personal light is skipped.
  // Shadows become soft only on lights that already cast them.
  if(ViewerWeight>.5f&&LanternLights!=null)foreach(var light in LanternLights){if(!light||!light.enabled||!light.gameObject.activeInHierarchy||light==PersonalLight||catalog.Weight(frame.InverseTransformPoint(light.transform.position))<=.05f)continue;tintedLanterns.Add(new LanternState{light=light,color=light.color,temperature=light.useColorTemperature,intensity=light.intensity,range=light.range,shadows=light.shadows,mode=light.renderMode});light.color=ItemLampAPI.Tint(light);light.useColorTemperature=false;light.renderMode=LightRenderMode.ForcePixel;if(light.shadows!=LightShadows.None)light.shadows=LightShadows.Soft;}
  LastTintedLanterns=tintedLanterns.Count;
  // Glows already hidden for this frame (by the lantern presentation, whose End runs first) are
  // left alone, as disabled lights are above, so no restore puts back a hidden state.
  if(ViewerWeight>.5f&&LanternGlows!=null)foreach(Renderer glow in LanternGlows){if(!glow||!glow.enabled||!glow.gameObject.activeInHierarchy)continue;if(catalog.Weight(frame.InverseTransformPoint(glow.transform.position))<=.05f)continue;hiddenGlows.Add(new GlowState{renderer=glow,enabled=glow.enabled});glow.enabled=false;}
  LastHiddenGlows=hiddenGlows.Count;
 }
  /// <summary>
  /// The order undoes Begin: glows, lanterns, personal light, then the globals. Refresh and Dispose
  /// call this directly with no context.
  /// </summary>
  void End(ScriptableRenderContext context,Camera[] cameras){if(!bound)return;
  foreach(var glow in hiddenGlows)if(glow.renderer)glow.renderer.enabled=glow.enabled;hiddenGlows.Clear();
  foreach(var lantern in tintedLanterns)if(lantern.light){lantern.light.color=lantern.color;lantern.light.useColorTemperature=lantern.temperature;lantern.light.intensity=lantern.intensity;lantern.light.range=lantern.range;lantern.light.shadows=lantern.shadows;lantern.light.renderMode=lantern.mode;}tintedLanterns.Clear();
  if(adjustedLight){adjustedLight.intensity=personalIntensity;adjustedLight.range=personalRange;adjustedLight.color=personalColor;adjustedLight.shadows=personalShadows;adjustedLight.renderMode=personalMode;adjustedLight.enabled=personalWasEnabled;}adjustedLight=null;
  // The texture goes back only if the global still points at this copy, so a volume set by other
  // code in between is left in place.
  if(Shader.GetGlobalTexture("_LightMap")==map)Shader.SetGlobalTexture("_LightMap",boundOriginal);Shader.SetGlobalFloat("_AmbienceMin",boundMinimum);bound=false;boundOriginal=null;}
  /// <summary>
  /// Destroy in play mode, DestroyImmediate in the editor.
  /// </summary>
  static void Release(UnityEngine.Object value){if(Application.isPlaying)UnityEngine.Object.Destroy(value);else UnityEngine.Object.DestroyImmediate(value);}
  /// <summary>
  /// Clearing `original` means the next Refresh builds a fresh copy.
  /// </summary>
  void ReleaseMap(){if(map){map.Release();Release(map);}map=null;original=null;}
  /// <summary>
  /// End runs before the copy is freed so the globals never reference a destroyed texture.
  /// </summary>
  public void Dispose(){End(default,null);if(subscribed){RenderPipelineManager.beginFrameRendering-=Begin;RenderPipelineManager.endFrameRendering-=End;subscribed=false;}ReleaseMap();if(compute)Release(compute);}
 }
}
