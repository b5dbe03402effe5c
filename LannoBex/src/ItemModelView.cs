/*
 * Drives how a custom item's model looks from its stored charge, its remaining uses and, for
 * Owlberry, whether it is planted. Apply first binds to the model child and the kind's part list,
 * then caches renderers and paired unlit and lit materials. For each part it sets base color,
 * glow, visibility or mesh through one shared MaterialPropertyBlock. Apply skips the pass when
 * nothing changed, unless forced. LateUpdate animates a full StormOrb's arcs and core, Apply
 * resets them when charge drops, and OnDestroy frees the charged mesh copies.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
using Photon.Pun;
using HarmonyLib;
using System;
namespace LannoBex{
public sealed class ItemModelView:MonoBehaviour{
 public Kind kind;
 public GameObject root;
 public ModelPart[] parts;
 Renderer[] renderers;Material[] unlit,lit;List<Mesh>owned;bool fruitCharged=false;float lastProgress=-1;int lastUses=-1;bool lastPlanted=false;
 MaterialPropertyBlock block;Transform arcs,core;
 /// <summary>
 /// Custom items get their model set up from their saved charge and uses as soon as the component
 /// wakes.
 /// </summary>
 void Awake(){var item=GetComponent<Item>();if(ItemData.IsCustom(item))Apply(ItemData.Charge(item),ItemData.Uses(item));}
 /// <summary>
 /// Kind, root and parts are filled lazily and kept once set. It returns false until both root and
 /// parts exist, so Apply does nothing until the factory can supply parts.
 /// </summary>
 bool Bind(){var item=GetComponent<Item>();
  if(ItemData.IsCustom(item))kind=ItemData.KindOf(item);
  if(!root){var found=transform.Find("MivanixItemModel");if(found)root=found.gameObject;}
  if(parts==null&&ItemsTrial.Instance&&ItemsTrial.Instance.Factory!=null)parts=ItemsTrial.Instance.Factory.ModelParts(kind);
  return root!=null&&parts!=null;
 }
 static void Glow(MaterialPropertyBlock block,Color color,float strength)
 {
  block.SetColor("_EmissionColor",color*strength);
  block.SetColor("_StatusColor",color);
  block.SetFloat("_StatusGlow",strength);
 }
 public void Apply(float stored,int uses,bool force=false)
 {
  if(!Bind())return;
  var owl=kind==Kind.Owlberry?GetComponent<OwlberryPlant>():null;if(owl!=null)owl.Apply();var planted=owl!=null&&owl.Planted;
  // For example, a stored value of half ChargeCost gives .5, and overcharge is clamped to 1.
  float progress=Mathf.Clamp01(stored/ItemRules.ChargeCost);
  // Skips the pass when progress moved by less than .002 and uses and planted state are unchanged.
  // A null block means Apply has never run, so the first call always proceeds.
  if(!force&&block!=null&&Mathf.Abs(progress-lastProgress)<.002f&&uses==lastUses&&planted==lastPlanted)return;
  if(block==null)block=new MaterialPropertyBlock();if(owned==null)owned=new List<Mesh>();
  lastProgress=progress;lastUses=uses;lastPlanted=planted;
  // Renderers, unlit and lit are built in part order, so index i refers to the same part in all of
  // them.
  if(renderers==null)
   renderers=parts.Select(p=>root.transform.Find(p.name).GetComponent<Renderer>()).ToArray();
  if(unlit==null)
  {
   unlit=parts.Select(p=>ItemsTrial.Instance.Factory.ModelMaterial(p.material,false)).ToArray();
   lit=parts.Select(p=>ItemsTrial.Instance.Factory.ModelMaterial(p.material,true)).ToArray();
  }
  bool full=ItemRules.Full(stored);
  for(int i=0;i<parts.Length;i++)
  {
   var part=parts[i];var renderer=renderers[i];float strength=0;
   Color status=Color.white;
   var baseColorValue=unlit[i].HasProperty("_BaseColor")?unlit[i].GetColor("_BaseColor"):Color.white;
   // A part with bite b stays visible while b is less than uses. With uses 2, bites 0 and 1 show.
   // A negative bite is never hidden.
   if(kind==Kind.Takoyaki&&part.bite>=0)renderer.gameObject.SetActive(part.bite<uses);
   if(kind==Kind.Milk){
    if(part.name=="Milk"){baseColorValue=Color.Lerp(Color.white,new Color(.68f,.9f,1),progress);status=new Color(.4f,.7f,1);strength=progress*.55f;}
    else if(part.name.StartsWith("BoltPiece",StringComparison.Ordinal)){
     // The name's last digit sets the threshold. BoltPiece2 lights at progress 2/3, and the tiny
     // epsilon lets exactly 2/3 count despite float rounding.
     int need=part.name[part.name.Length-1]-'0';bool on=progress+.000001f>=need/3f;status=new Color(.65f,.85f,1);strength=on?1:0;}
   }
   if(kind==Kind.StormOrb){
    // Arcs show only at full charge. The arc and core transforms are remembered for Animate.
    if(part.name=="LightningArcs"){renderer.gameObject.SetActive(full);      status=new Color(.5f,.8f,1);strength=full?1:0;arcs=renderer.transform;}
    if(part.name=="CrystalCore"){status=new Color(.4f,.7f,1);strength=Mathf.Lerp(.05f,.85f,progress);core=renderer.transform;}
    // Lamps step in quarters, so ChargeLamp3 lights once progress reaches .75.
    if(part.name.StartsWith("ChargeLamp",StringComparison.Ordinal)){int need=part.name[part.name.Length-1]-'0';status=new Color(1,.87f,.35f);strength=progress+.000001f>=need/4f?1:0;}
   }
   if(kind==Kind.Owlberry&&planted){
    if(part.name=="Rind"||part.name=="Ears"){
     status=new Color(.38f,.25f,.65f);strength=.22f;}
    else if(part.name=="LightningRidges"){
     status=new Color(.58f,.66f,1);strength=.45f;}
   }
   if(kind==Kind.StormFruit){
    if(part.name=="ConductiveSeams"){status=new Color(.35f,.7f,1);strength=full?1:0;}
    var filter=renderer.GetComponent<MeshFilter>();
    // On becoming full, the part's mesh is cloned with charged vertex colors and kept in owned for
    // reuse. Once charge drops, the original mesh is restored.
    if(full&&!fruitCharged){if(owned.Count<=i){var instance=UnityEngine.Object.Instantiate(part.mesh);instance.name+="_ChargedInstance";instance.colors=part.charged;owned.Add(instance);}filter.sharedMesh=owned[i];}
    else if(!full)filter.sharedMesh=part.mesh;
   }
   // Parts switch to the lit material only while they glow.
   renderer.sharedMaterial=strength>0?lit[i]:unlit[i];
   // The block is read from the renderer first, so its other properties survive before base color
   // and glow are overwritten.
   renderer.GetPropertyBlock(block);block.SetColor("_BaseColor",baseColorValue);Glow(block,status,strength);
   renderer.SetPropertyBlock(block);
  }
  // Remembers that charged meshes are installed, so later full passes do not reassign them.
  fruitCharged=kind==Kind.StormFruit&&full;
  // Undoes the rotation and scale Animate applied while the orb was full.
  if(kind==Kind.StormOrb&&!full)
  {
   if(arcs!=null){arcs.localRotation=Quaternion.identity;arcs.localScale=Vector3.one;}
   if(core!=null)core.localRotation=Quaternion.identity;
  }
 }
 void LateUpdate() => Animate(Time.time);
 internal void Animate(float time)
 {
  // Runs only when charge is effectively full and the arcs are visible. Arc scale swings between
  // .78 and .98 and the glow pulses between .5 and 1.
  if(kind==Kind.StormOrb&&lastProgress>=.99999f&&arcs!=null&&arcs.gameObject.activeInHierarchy)
  {
   arcs.localRotation=Quaternion.Euler(time*73,time*117,Mathf.Sin(time*4)*32);arcs.localScale=Vector3.one*(.88f+.1f*Mathf.Sin(time*11));
   if(core!=null)core.localRotation=Quaternion.Euler(0,-time*38,time*17);var r=arcs.GetComponent<Renderer>();
   r.GetPropertyBlock(block);Glow(block,new Color(.5f,.8f,1),.75f+.25f*Mathf.Sin(time*19));r.SetPropertyBlock(block);
  }
 }
 /// <summary>
 /// Builds a one-line debug summary of part count, cached progress and uses, root visibility and,
 /// for Owlberry, the plant status.
 /// </summary>
 public string Describe()=>"parts="+(parts==null?0:parts.Length)+" progress="+lastProgress.ToString("F3")+" uses="+lastUses+" root="+(root!=null&&root.activeInHierarchy)+(kind==Kind.Owlberry?" plant="+GetComponent<OwlberryPlant>()?.Status:"");
 void OnDestroy()
 {
  if(owned==null)return;
  // Destroys only the mesh clones this component made, never the shared part meshes.
  foreach(var m in owned)if(m)UnityEngine.Object.Destroy(m);owned.Clear();
 }
}
}
