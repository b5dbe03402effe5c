/*
 * Moves the pool water renderers under a terrain root onto one recoloured copy of a loaded native
 * water material, and puts their earlier materials back on Dispose. Update is meant to be called
 * repeatedly. It waits until the root is active and exactly the expected number of enabled
 * PF_PoolWater_ renderers exist. It then builds the copy once from the first suitable source and
 * binds any renderer not already showing it. A different root triggers Dispose first, so bindings
 * and the copy belong to one root at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MilaLioPools
{
/// <summary>Applies a tinted private copy of the game's animated water material to the pool renderers.</summary>
public sealed class PoolWaterVisuals:IDisposable
{
    private readonly List<Binding>bindings=new List<Binding>();
    private Transform root;
    private Material copy;
    private int retries;
    /// <summary>
    /// Tried in this order; the first name matched by a material passing Suitable is cloned,
    /// comparing names with any " (Instance)" suffix removed.
    /// </summary>
    private static readonly string[]Sources={"M_Water_Onsen","M_Water_forest 1","M_WaterTest"};
    private static readonly string[]Required={"_WaterColorPrimary","_WaterColorSecodary","_WaterColorShallow",
      "_FoamTint","_WaterTint","_WaterTintPreFoam","_UseRadialMask","_VertexOffset",
      "_CloudIntensity","_SpecularIntensity","_FoamDepth"};
    public string Message{get;private set;}="Waiting for custom pools";
    public string Source{get;private set;}
    public string ShaderName{get;private set;}
    public Color FinalTint=>copy?copy.GetColor("_WaterTint"):Color.white;
    public Color PreFoamTint=>copy?copy.GetColor("_WaterTintPreFoam"):Color.white;
    public float FoamDepth=>copy?copy.GetFloat("_FoamDepth"):0;
    public int Applied=>bindings.Count;
    public bool Ready=>copy&&bindings.Count>0;

    private static string BaseName(Material m)=>m.name.Replace(" (Instance)","");
    private static bool Suitable(Material m)=>m&&m.shader&&m.shader.name=="GD/Water-GD"&&m.shader.isSupported&&
      Required.All(p=>m.HasProperty(p))&&m.HasProperty("_Foam")&&m.GetTexture("_Foam")&&
      m.HasProperty("_SeaNoise")&&m.GetTexture("_SeaNoise");
    private static void Tint(Material material,string key,Color color)
    {
        // Keeps the property's existing alpha, so only the colour channels change.
        color.a=material.GetColor(key).a;material.SetColor(key,color);
    }
    public void Update(Transform value,int regions)
    {
        if(root!=value)
        {
            Dispose();root=value;retries=0;
        }
        // An inactive root keeps existing bindings and the copy; only a changed root or Dispose
        // releases them.
        if(!root||!root.gameObject.activeInHierarchy)
        {
            Message="Waiting for active custom pools";return;
        }
        var regionsFound=root.GetComponentsInChildren<MeshRenderer>(true)
          .Where(r=>r.enabled&&r.gameObject.activeSelf&&r.name.StartsWith("PF_PoolWater_",StringComparison.Ordinal))
          .ToArray();
        if(regionsFound.Length!=regions)
        {
            Message="Waiting for complete pool geometry";return;
        }
        if(!copy)
        {
            var all=Resources.FindObjectsOfTypeAll<Material>();
            Material source=null;
            foreach(var name in Sources)
            {
                source=all.FirstOrDefault(m=>Suitable(m)&&BaseName(m)==name);
                if(source)break;
            }
            if(!source)
            {
                // retries only feeds the message; each later Update searches again until a
                // suitable source is loaded.
                retries++;
                Message="Native water material not loaded (attempt "+retries+")";
                return;
            }
            Source=source.name;ShaderName=source.shader.name;
            copy=new Material(source);copy.name="PF_PrivateNativePoolWater";
            Tint(copy,"_WaterColorPrimary",new Color(.12f,.25f,.21f));
            Tint(copy,"_WaterColorSecodary",new Color(.33f,.50f,.42f));
            Tint(copy,"_WaterColorShallow",new Color(.48f,.64f,.54f));
            Tint(copy,"_FoamTint",new Color(.96f,.99f,.96f));
            Tint(copy,"_WaterTintPreFoam",new Color(.95f,1f,.9f));
            Tint(copy,"_WaterTint",new Color(.86f,1f,.79f));
            copy.SetFloat("_UseRadialMask",0);copy.DisableKeyword("_USERADIALMASK_ON");
            copy.SetFloat("_VertexOffset",0);
            // Foam depth is three times the source value, e.g. 0.4 becomes 1.2.
            copy.SetFloat("_FoamDepth",source.GetFloat("_FoamDepth")*3f);
            copy.SetFloat("_CloudIntensity",.18f);copy.SetFloat("_SpecularIntensity",.75f);
        }
        foreach(var renderer in regionsFound)
        {
            if(bindings.Any(b=>b.renderer==renderer))
            {
                // A bound renderer is skipped while every slot still holds the copy; if a slot was
                // replaced, all slots are overwritten again and the first recorded originals are
                // kept.
                if(renderer.sharedMaterials.All(m=>m==copy))continue;
            }
            else bindings.Add(new Binding{renderer=renderer,original=renderer.sharedMaterials});
            renderer.sharedMaterials=Enumerable.Repeat(copy,renderer.sharedMaterials.Length).ToArray();
        }
        Message="Native animated water: "+Source;
    }
    public void Dispose()
    {
        foreach(var binding in bindings)if(binding.renderer)
        {
            var materials=binding.renderer.sharedMaterials;bool restore=false;
            // Only slots still showing the copy are restored, up to the recorded slot count, so
            // materials assigned by other code after binding stay in place.
            for(int i=0;i<materials.Length&&i<binding.original.Length;i++)
                if(materials[i]==copy){materials[i]=binding.original[i];restore=true;}
            if(restore)binding.renderer.sharedMaterials=materials;
        }
        bindings.Clear();
        // The copy is destroyed only after the renderers have been pointed back at their
        // originals.
        if(copy)UnityEngine.Object.Destroy(copy);
        copy=null;Source=null;ShaderName=null;root=null;
    }
    private sealed class Binding{public MeshRenderer renderer;public Material[]original;}
}}
