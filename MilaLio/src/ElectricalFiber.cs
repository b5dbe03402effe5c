/*
 * Receives charge doses and stiffness signals from network payloads and draws spark ribbons on
 * affected characters. AreaChargeQueue validates five-element payloads, rejects repeats through
 * cycle receipts keyed by source and view, and later drains due doses into an ElectricalModel. It
 * clears everything whenever the epoch string passed to Receive or Drain changes. StiffnessSignal
 * is a pure check on a four-element payload. StiffnessVisuals, ticked with a predicate, keeps a
 * node of six StiffSparkRibbon children per active view ID and feeds them new points each tick;
 * each ribbon rebuilds its camera-facing quads in its own LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using MilaLioSolo;

namespace MilaLio
{
    /// <summary>Queue of area charge doses received over the network. Doses are
    /// deduplicated per source and cycle and applied to the local charge once due.</summary>
    public sealed class AreaChargeQueue
    {
        /// <summary>
        /// One accepted dose; due is when it may be applied, on the same clock as the now values
        /// passed to Receive and Drain.
        /// </summary>
        private sealed class Dose{public string source;public int view;public float amount;public double due;public long cycle;}
        /// <summary>
        /// Returned by Drain: offered is the dose amount, used is how far the charge actually rose,
        /// and after is the resulting charge.
        /// </summary>
        public sealed class AppliedDose{public string source;public int view;public long cycle;public float offered,used,after;}
        private readonly List<Dose>pending=new List<Dose>();
        /// <summary>
        /// Remembers cycles already taken per source and view, so a repeated dose is rejected;
        /// Scope clears it together with pending.
        /// </summary>
        private readonly CycleReceipts receipts=new CycleReceipts();
        private string epoch;
        public int Accepted{get;private set;}
        public int Applied{get;private set;}
        public int Duplicates{get;private set;}
        public int Dropped{get;private set;}
        public int Pending=>pending.Count;
        /// <summary>
        /// A new epoch drops all pending doses and receipts, so neither doses nor duplicate
        /// tracking carry across epochs; an unchanged value does nothing.
        /// </summary>
        public void Scope(string value){if(epoch==value)return;epoch=value;pending.Clear();receipts.Clear();}
        private static bool Finite(double x)=>!double.IsNaN(x)&&!double.IsInfinity(x);
        /// <summary>
        /// Expects [source string, view int, amount float, due double, cycle long]. Types must
        /// match exactly, so a boxed int in the amount slot fails. Returns false for invalid or
        /// duplicate payloads, but only duplicates are counted.
        /// </summary>
        public bool Receive(string current,object[]data,double now)
        {
            string source=null;int view=0;float amount=0f;double due=0;long cycle=0;
            // Locals are assigned inside the && chain, so each later test sees values already
            // unpacked, and evaluation stops at the first failure. View must be positive, amount
            // in (0, 0.25], cycle non-negative, source prefixed grass: or swarm:. Example: due 100
            // passes at now 110 (gap 10) but fails at now 116.
            bool valid=!string.IsNullOrEmpty(current)&&data!=null&&data.Length==5
                &&(source=data[0]as string)!=null&&data[1]is int&&(view=(int)data[1])>0
                &&data[2]is float&&(amount=(float)data[2])>0f&&amount<=0.25f
                &&data[3]is double&&Finite(due=(double)data[3])&&data[4]is long&&(cycle=(long)data[4])>=0
                &&(source.StartsWith("grass:",StringComparison.Ordinal)||source.StartsWith("swarm:",StringComparison.Ordinal))
                &&Finite(now)&&Math.Abs(due-now)<=15d;
            if(!valid)return false;
            // Scope runs only after validation, so an invalid payload never resets the queue.
            Scope(current);
            // The key joins source and view, e.g. a source ending in :3 with view 7 gives a key
            // ending in :3:7.
            if(!receipts.Take(source+":"+view,cycle)){Duplicates++;return false;}
            pending.Add(new Dose{source=source,view=view,amount=amount,due=due,cycle=cycle});Accepted++;
            return true;
        }
        public AppliedDose[] Drain(string current,int view,double now,bool ready,bool alive,ElectricalModel model)
        {
            Scope(current);
            var applied=new List<AppliedDose>();
            // Iterates a copy so doses can be removed from pending inside the loop.
            foreach(Dose d in pending.ToArray()){
                // More than 15 past due is dropped and counted even when the caller is not ready.
                if(now-d.due>15d){pending.Remove(d);Dropped++;continue;}
                // When a view is given, doses for any other view are discarded without being
                // counted.
                if(view>0&&d.view!=view){pending.Remove(d);continue;}
                // Not-yet-due doses, and all doses while not ready or without a view, stay pending
                // for a later Drain.
                if(now<d.due||!ready||view<=0)continue;
                // A due dose for a dead character is consumed and counted as dropped, never kept
                // for later.
                pending.Remove(d);if(!alive){Dropped++;continue;}
                // used is read back from model.Charge after Set, so it reflects the clamp at 1:
                // before 0.9 with amount 0.25 requests 1 and used is about 0.1.
                float before=model.Charge;model.Set(Math.Min(1f,before+d.amount));
                applied.Add(new AppliedDose{source=d.source,view=view,cycle=d.cycle,offered=d.amount,used=Math.Max(0f,model.Charge-before),after=model.Charge});Applied++;
            }
            return applied.ToArray();
        }
    }

    /// <summary>Checks whether a networked stiffness signal is active for a view.</summary>
    public static class StiffnessSignal
    {
        /// <summary>
        /// Payload is [protocol string, view int, positive int, expiry double]; the signal is
        /// active only while expiry lies in (now, now + 10.25], so an expiry further ahead is
        /// rejected.
        /// </summary>
        public static bool Active(object raw,string protocol,int view,double now)
        {
            var d=raw as object[];
            return d!=null&&d.Length==4&&(d[0]as string)==protocol
                &&d[1]is int&&(int)d[1]==view
                &&d[2]is int&&(int)d[2]>0
                &&d[3]is double&&!double.IsNaN((double)d[3])&&!double.IsInfinity((double)d[3])
                &&(double)d[3]>now&&(double)d[3]<=now+10.25;
        }
    }

    /// <summary>Presentation-only spark effect on characters for which the given
    /// predicate is active.</summary>
    public sealed class StiffnessVisuals:IDisposable
    {
        /// <summary>
        /// Per-character spark state: the character it was built for, its root node and six
        /// ribbons.
        /// </summary>
        private sealed class Effect
        {
            public Character character;public GameObject node;public StiffSparkRibbon[] arcs;public int frame=-1;
        }
        /// <summary>
        /// Keyed by photon view ID; an entry is rebuilt when that ID maps to a different Character
        /// object.
        /// </summary>
        private readonly Dictionary<int,Effect>effects=new Dictionary<int,Effect>();
        private Material material;
        private float nextFind;
        public int Active=>effects.Count;
        public int Started{get;private set;}
        /// <summary>
        /// Creates the shared material lazily, retrying the shader lookup at most once per unscaled
        /// second, and falls back to scanning loaded shaders when Shader.Find finds none.
        /// </summary>
        private bool Ensure()
        {
            if(material)return true;
            if(Time.unscaledTime<nextFind)return false;
            nextFind=Time.unscaledTime+1f;
            Shader shader=Shader.Find("FirstRidge/CampfireParticle")
                ?? Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s=>s&&s.name=="FirstRidge/CampfireParticle");
            if(!shader||!shader.isSupported)return false;
            // The material is hidden and never saved; this class owns it and destroys it in
            // Dispose.
            material=new Material(shader){name="Mivanix_StiffSparks_Private",hideFlags=HideFlags.HideAndDontSave};
            material.renderQueue=3100;material.SetColor("_BaseColor",Color.white);return true;
        }
        /// <summary>
        /// Call every frame. If Ensure fails, live stays empty and every existing effect is
        /// destroyed by the sweep at the end; characters without a photon view or failing the
        /// predicate are swept the same way.
        /// </summary>
        public void Tick(Func<Character,bool>active)
        {
            HashSet<int>live=new HashSet<int>();
            if(Ensure())foreach(Character c in Character.AllCharacters){
                if(!c||!c.photonView||!active(c))continue;
                int id=c.photonView.ViewID;live.Add(id);
                Effect e;
                if(!effects.TryGetValue(id,out e)||e.character!=c){if(e!=null&&e.node)UnityEngine.Object.Destroy(e.node);
                    e=new Effect{character=c,node=new GameObject("Mivanix_StiffSparks_"+id),arcs=new StiffSparkRibbon[6]};
                    for(int i=0;i<e.arcs.Length;i++){
                        var arc=new GameObject("Spark_"+i);arc.transform.SetParent(e.node.transform,false);
                        // Arcs for the local character are drawn close to the camera, so they use
                        // a much thinner width.
                        var line=arc.AddComponent<StiffSparkRibbon>();line.sharedMaterial=material;line.widthMultiplier=c==Character.localCharacter?.012f:.045f;
                        line.startColor=new Color(.78f,.66f,1f,1f);line.endColor=new Color(.36f,.68f,1f,.6f);
                        e.arcs[i]=line;
                    }
                    effects[id]=e;Started++;
                }
                // The seed changes 14 times per unscaled second, so arcs re-jitter at that rate
                // while staying fixed within a step; different IDs give different patterns.
                var random=new System.Random(id*397^(int)(Time.unscaledTime*14));
                Bodypart[]visible=c.refs.ragdoll.partList.Where(p=>p).ToArray();
                Camera cam=Camera.main;
                // Fallback camera must be enabled, perspective and render to the screen.
                if(!cam)cam=Camera.allCameras.FirstOrDefault(view=>view&&view.enabled&&!view.orthographic&&!view.targetTexture);
                for(int i=0;i<e.arcs.Length;i++){
                    Vector3 a,b;
                    // Local arcs are placed in camera space, alternating left and right by index
                    // parity and rising .11 per pair: arc 0 is at side -1, height -.18; arc 5 at
                    // side 1, height .04.
                    if(c==Character.localCharacter&&cam){
                        float side=i%2==0?-1:1;
                        float rank=-.18f+(i/2)*.11f;
                        a=cam.transform.TransformPoint(new Vector3(side*.24f,rank,.48f));
                        b=cam.transform.TransformPoint(new Vector3(side*.32f,rank+.075f,.52f));
                    }else{
                        // Endpoints are picked at random among the existing body parts.
                        a=visible.Length>0?visible[random.Next(visible.Length)].transform.position:c.Center;
                        b=visible.Length>0?visible[random.Next(visible.Length)].transform.position:c.Center+Vector3.up*.4f;
                        // Arcs longer than 1.5 units (2.25 squared) are shortened to 60% of their
                        // length.
                        if((b-a).sqrMagnitude>2.25f)b=Vector3.Lerp(a,b,.6f);
                    }
                    Vector3[] points=new Vector3[6];
                    for(int p=0;p<points.Length;p++){
                        float t=p/(float)(points.Length-1);
                        // Jitter is up to ±0.5 times the scale on each axis; the two end points
                        // skip it so arcs stay attached at a and b.
                        Vector3 jitter=new Vector3((float)random.NextDouble()-.5f,(float)random.NextDouble()-.5f,(float)random.NextDouble()-.5f)*(c==Character.localCharacter?.035f:.18f);
                        points[p]=Vector3.Lerp(a,b,t)+((p==0||p==points.Length-1)?Vector3.zero:jitter);
                    }
                    e.arcs[i].SetPositions(points);
                }
            }
            // Keys are copied first because entries are removed while iterating.
            foreach(int id in effects.Keys.Where(id=>!live.Contains(id)).ToArray()){
                if(effects[id].node)UnityEngine.Object.Destroy(effects[id].node);effects.Remove(id);
            }
        }
        public void Dispose()
        {
            foreach(Effect e in effects.Values)if(e.node)UnityEngine.Object.Destroy(e.node);
            effects.Clear();
            if(material)UnityEngine.Object.Destroy(material);material=null;
        }
    }

    /// <summary>Camera-facing line ribbon built from a dynamic mesh.</summary>
    public sealed class StiffSparkRibbon:MonoBehaviour
    {
        public float widthMultiplier=.03f;
        public Color startColor=Color.white,endColor=Color.white;
        public int positionCount;
        private Mesh mesh;
        private MeshRenderer renderer;
        private Vector3[]points,vertices;
        private Color[]colors;
        private Vector2[]uv;
        private int[]indices;
        /// <summary>
        /// These setters do nothing until Awake has created the renderer.
        /// </summary>
        public Material sharedMaterial{set{if(renderer)renderer.sharedMaterial=value;}}
        public int sortingOrder{set{if(renderer)renderer.sortingOrder=value;}}
        void Awake()
        {
            mesh=new Mesh{name="Mivanix_StiffRibbon"};mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;
            renderer=gameObject.AddComponent<MeshRenderer>();renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
        }
        /// <summary>
        /// Copies the input. Each segment gets four vertices and six indices; 6 points give 5
        /// segments, 20 vertices and 30 indices. Topology is rebuilt only when the segment count
        /// changes, and vertex positions are filled in LateUpdate.
        /// </summary>
        public void SetPositions(Vector3[]value)
        {
            points=(Vector3[])value.Clone();positionCount=points.Length;
            int count=(points.Length-1)*4;
            if(vertices!=null&&vertices.Length==count)return;
            vertices=new Vector3[count];colors=new Color[count];uv=new Vector2[count];indices=new int[(points.Length-1)*6];
            for(int i=0;i<points.Length-1;i++){
                int v=i*4,t=i*6;
                // U is constant; V runs across the ribbon width from the minus side to the plus
                // side.
                uv[v]=uv[v+2]=new Vector2(.5f,0);uv[v+1]=uv[v+3]=new Vector2(.5f,1);
                // Vertices per segment are a-side, a+side, b-side, b+side, joined by triangles (v,
                // v+2, v+1) and (v+1, v+2, v+3).
                indices[t]=v;indices[t+1]=v+2;indices[t+2]=v+1;
                indices[t+3]=v+1;indices[t+4]=v+2;indices[t+5]=v+3;
            }
            // Clearing first keeps the new triangle indices from being checked against the old
            // vertex count.
            mesh.Clear();mesh.vertices=vertices;mesh.triangles=indices;mesh.uv=uv;
        }
        /// <summary>
        /// Shared by all ribbons so the camera lookup happens once per frame.
        /// </summary>
        private static Camera view;
        private static int cameraFrame=-1;
        void LateUpdate()
        {
            if(points==null||points.Length<2)return;
            // The view camera is looked up once per frame for all ribbons.
            if(cameraFrame!=Time.frameCount){cameraFrame=Time.frameCount;view=Camera.main;
                if(!view)foreach(Camera c in Camera.allCameras)if(c&&c.enabled){view=c;break;}}
            if(!view){renderer.enabled=false;return;}
            renderer.enabled=true;
            Matrix4x4 inverse=transform.worldToLocalMatrix;
            for(int i=0;i<points.Length-1;i++){
                Vector3 a=points[i],b=points[i+1];
                // The side vector is perpendicular to both the segment and the direction to the
                // camera, so each quad faces the camera; when the segment points at the camera it
                // degenerates and camera right is used.
                Vector3 side=Vector3.Cross(b-a,view.transform.position-(a+b)*.5f).normalized;
                if(side.sqrMagnitude<.0001f)side=view.transform.right;
                // Half the width on each side, so the full width equals widthMultiplier.
                side*= widthMultiplier*.5f;
                int v=i*4;
                // Points are in world space, so they are moved into local space for the mesh drawn
                // with this transform.
                vertices[v]=inverse.MultiplyPoint3x4(a-side);vertices[v+1]=inverse.MultiplyPoint3x4(a+side);
                vertices[v+2]=inverse.MultiplyPoint3x4(b-side);vertices[v+3]=inverse.MultiplyPoint3x4(b+side);
                // Colours blend along the ribbon; with 6 points segment 0 spans blend 0 to 0.2.
                colors[v]=colors[v+1]=Color.Lerp(startColor,endColor,i/(float)(points.Length-1));
                colors[v+2]=colors[v+3]=Color.Lerp(startColor,endColor,(i+1)/(float)(points.Length-1));
            }
            // Bounds are recomputed because vertices move every frame and culling would otherwise
            // use stale bounds.
            mesh.vertices=vertices;mesh.colors=colors;mesh.RecalculateBounds();
        }
        void OnEnable(){if(renderer)renderer.enabled=true;}
        void OnDisable(){if(renderer)renderer.enabled=false;}
        /// <summary>
        /// The mesh made in Awake belongs to this component and is destroyed with it.
        /// </summary>
        void OnDestroy(){if(mesh)UnityEngine.Object.Destroy(mesh);}
    }
}
