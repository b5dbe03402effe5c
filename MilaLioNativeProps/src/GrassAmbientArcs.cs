/*
 * Draws short flickering electric arcs around a plant while the caller reports it as nearby. Tick
 * is called repeatedly with the current time. On the first burst it creates three ribbons (halo,
 * core, fork). Each burst draws a seeded random shape in the plant's local space. Until the burst
 * ends, Tick re-bends that shape into world points about thirty times a second and fades it out.
 */
using MilaLioLightning;
using System; using UnityEngine; using Object = UnityEngine.Object;
namespace MilaLioNativeProps {
 /// <summary>
 /// main holds 9 arc points and branch holds 5 fork points; offsets[0] and offsets[8] are never
 /// assigned and stay zero; next is the earliest start of the next burst and end is when the
 /// current one stops.
 /// </summary>
 public sealed class GrassAmbientArcs { Transform parent, plant; Material material; readonly Vector3[] main=new Vector3[9], branch=new Vector3[5], offsets=new Vector3[9]; readonly System.Random random; ElectricRibbon core, halo, fork; Vector3 from,to,tip; int split; float next,start,end,nextShape;
  public GrassAmbientArcs(Transform parent, Transform plant, Material material, int seed, float first){this.parent=parent;this.plant=plant;this.material=material;random=new System.Random(seed);next=first;}
  float Range(float lo,float hi)=>lo+(hi-lo)*(float)random.NextDouble();
  ElectricRibbon Create(string name){var o=new GameObject(name);o.transform.SetParent(parent,false);var r=o.AddComponent<ElectricRibbon>();r.sharedMaterial=material;o.SetActive(false);return r;}
  /// <summary>
  /// Skips work until the ribbons exist or when they are already in the requested state; it checks
  /// only core because all three are created together.
  /// </summary>
  void Visible(bool value){ if(!core || core.gameObject.activeSelf==value)return; core.gameObject.SetActive(value); halo.gameObject.SetActive(value); fork.gameObject.SetActive(value);}
  public void Tick(float now,bool nearby){
   // Zeroing end makes the next nearby call take the burst branch, which still waits for next.
   if(!nearby || !plant){Visible(false);end=0;return;}
   if(now>=end){Visible(false);if(now<next)return;
    if(!core){halo=Create("PF_GrassHalo");core=Create("PF_GrassCore");fork=Create("PF_GrassFork");}
    // A burst lasts 0.15–0.27 s, the pause after it lasts 0.23–0.95 s, and nextShape=now forces a
    // reshape on this same call.
    start=now;end=now+Range(.15f,.27f);next=end+Range(.23f,.95f);nextShape=now;
    var a=Range(0,Mathf.PI*2);var side=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
    // from sits opposite the side direction and to along it; tip is offset along side rotated 90°
    // in XZ; Next(3,6) puts the fork root at main index 3, 4 or 5.
    from=-side*Range(.17f,.38f)+Vector3.up*Range(.2f,.52f);to=side*Range(.35f,.76f)+Vector3.up*Range(.48f,1.13f);tip=new Vector3(-side.z,0,side.x)*Range(-.58f,.58f)+Vector3.up*Range(.39f,.86f);split=random.Next(3,6);
    for(int i=1;i<main.Length-1;i++)offsets[i]=new Vector3(Range(-.16f,.16f),Range(-.13f,.13f),Range(-.17f,.17f)); Visible(true);}
   // fade stays at 1 until t=0.6, then falls linearly (t=0.8 gives 0.5) and is scaled by a flicker
   // between 0.56 and 1.
   if(now<nextShape)return;nextShape=now+.033f;float t=Mathf.Clamp01((now-start)/(end-start));float fade=Mathf.Clamp01((1-t)*2.5f)*(.78f+.22f*Mathf.Sin(t*35));
   // s=sin(p·π) is 0 at both ends and 1 at the midpoint (p=0.5), so jitter is largest mid-arc.
   for(int i=0;i<main.Length;i++){float p=i/(float)(main.Length-1);float s=Mathf.Sin(p*Mathf.PI);main[i]=plant.TransformPoint(Vector3.Lerp(from,to,p)+offsets[i]*(1+.4f*Mathf.Sin(t*18+i*2.7f))*s);}
   main[0]=plant.TransformPoint(from);main[main.Length-1]=plant.TransformPoint(to);
   // The fork reuses offsets[1..5] as jitter, with TransformVector applying the plant's rotation
   // and scale. That jitter peaks at 0.65 at the fork's middle, and both fork ends are pinned
   // afterwards.
   Vector3 forkEnd=plant.TransformPoint(tip);for(int i=0;i<branch.Length;i++){float p=i/(float)(branch.Length-1);branch[i]=Vector3.Lerp(main[split],forkEnd,p)+plant.TransformVector(offsets[i+1])*(Mathf.Sin(p*Mathf.PI)*.65f);}branch[0]=main[split];branch[branch.Length-1]=forkEnd;
   Style(halo,.105f,new Color(.35f,.39f,1,.29f),new Color(.69f,.27f,1,.09f),fade,main);Style(core,.038f,new Color(.89f,.94f,1,.94f),new Color(.61f,.51f,1,.52f),fade,main);Style(fork,.023f,new Color(.77f,.83f,1,.78f),new Color(.75f,.42f,1,.12f),fade,branch);
  }
  /// <summary>
  /// Width drops to 60% at fade 0; the Color parameters are copies, so scaling their alpha leaves
  /// the caller's values unchanged.
  /// </summary>
  static void Style(ElectricRibbon r,float width,Color startColor,Color endColor,float fade,Vector3[]points){r.widthMultiplier=width*(.6f+.4f*fade);startColor.a*=fade;endColor.a*=fade;r.startColor=startColor;r.endColor=endColor;r.SetPositions(points);}
 }
}
