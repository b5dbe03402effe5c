/*
 * Decides where rain reaches and how much it affects characters. RainMath holds pure formulas: a
 * ray-triangle test, sky colour grading, haze fading, a wet/clear schedule with a three-state
 * override, and exposure-based dose. RainGeometry scans canopy meshes under a root transform and
 * rescans when that root changes or moves. It then answers downward casts that combine physics
 * raycasts with per-triangle tests on those meshes. SkyOpen, ExposureAt and VisualLifetime all
 * build on FirstRoof, so SetRoot must run before queries see any canopy.
 */
using System; using System.IO; using System.Text; using System.Reflection; using System.Collections.Generic; using System.Linq; using System.Runtime.CompilerServices;
using UnityEngine; using UnityEngine.SceneManagement; using BepInEx; using Photon.Pun; using Photon.Realtime; using MilaLioSolo;

namespace MilaLioRain {
    /// <summary>
    /// Double-precision vector for the triangle test; only subtraction, cross and dot are provided.
    /// </summary>
    public struct V3 { public double x,y,z; public V3(double a,double b,double c){x=a;y=b;z=c;} public static V3 operator -(V3 a,V3 b)=>new V3(a.x-b.x,a.y-b.y,a.z-b.z); public static V3 Cross(V3 a,V3 b)=>new V3(a.y*b.z-a.z*b.y,a.z*b.x-a.x*b.z,a.x*b.y-a.y*b.x); public static double Dot(V3 a,V3 b)=>a.x*b.x+a.y*b.y+a.z*b.z; }
    public static class RainMath {
        public const double PoisonExposureDelay=2.0;
        /// <summary>
        /// Möller–Trumbore test. A d near zero means the ray is parallel to the plane. u and v are
        /// barycentric coordinates given 1e-6 slack, so rays through shared edges still hit.
        /// distance is measured in units of direction and must lie in [0, max].
        /// </summary>
        public static bool Triangle(V3 origin,V3 direction,V3 a,V3 b,V3 c,double max,out double distance){
            distance=0; var e=b-a; var f=c-a; var p=V3.Cross(direction,f); double d=V3.Dot(e,p); if(Math.Abs(d)<1e-10)return false; double inv=1/d; var t=origin-a; double u=V3.Dot(t,p)*inv; if(u<-1e-6||u>1+1e-6)return false; var q=V3.Cross(t,e); double v=V3.Dot(direction,q)*inv; if(v<-1e-6||u+v>1+1e-6)return false; distance=V3.Dot(f,q)*inv; return distance>=0&&distance<=max;
        }
        public static double SkyLuminance(double r,double g,double b)=>0.2126*r+0.7152*g+0.0722*b;
        /// <summary>
        /// Saturation blends gray-tinted luminance (0) with the original channel (1), then
        /// brightness scales and negatives clamp to 0. For example, channel 0.8, luminance 0.5,
        /// tint 1, saturation 0.5 and brightness 1 give 0.25+0.4=0.65.
        /// </summary>
        public static double SkyChannel(double channel,double luminance,double brightness,double saturation,double grayTint)=>Math.Max(0,(luminance*grayTint*(1-saturation)+channel*saturation)*brightness);
        /// <summary>
        /// Moves linearly toward 1 while raining and toward 0 otherwise, taking fadeSeconds per
        /// full fade. For example, current 0.5, dt 0.1 and fade 2 give 0.55. A non-positive fade
        /// jumps straight to the target.
        /// </summary>
        public static double Haze(double current,bool inBiome,bool raining,double dt,double fadeSeconds){
            if(!inBiome)return 0; double target=raining?1:0; if(fadeSeconds<=0)return target; double step=Math.Max(0,dt)/fadeSeconds; return target>current?Math.Min(target,current+step):Math.Max(target,current-step);
        }
        /// <summary>
        /// Modes cycle 0 (schedule), 1 (forced wet), 2 (forced clear).
        /// </summary>
        public static int NextMode(int current)=>(current+1)%3;
        /// <summary>
        /// An override lasts one wet or one clear period from now; mode 0 stores 0.
        /// </summary>
        public static double OverrideEnd(double now,int mode,double wet,double clear)=>mode==0?0:now+(mode==1?wet:clear);
        /// <summary>
        /// An override with no stored deadline counts as expired.
        /// </summary>
        public static bool OverrideExpired(double now,int mode,double until)=>mode!=0&&(until<=0||now>=until);
        /// <summary>
        /// Seconds until the weather flips. For example, with wet 60 and clear 120, 100 s after
        /// epoch gives phase 100, which is clear, so rain starts in 80 s. An unset epoch gives 0.
        /// </summary>
        public static double Remaining(double now,double epoch,double wet,double clear,int mode,double until){
            if(mode!=0)return Math.Max(0,until-now); if(epoch<=0)return 0; if(now<epoch)return epoch-now; double phase=(now-epoch)%(wet+clear); return phase<wet?wet-phase:wet+clear-phase;
        }
        public static bool Wet(double now,double epoch,double wet,double clear,int mode){
            // With no schedule started it stays dry; otherwise the first wet seconds of each cycle
            // are wet.
            if(mode==1)return true; if(mode==2)return false; if(epoch<=0||now<epoch)return false; return (now-epoch)%(wet+clear)<wet;
        }
        /// <summary>
        /// Bodies above, or within clearance below, the summit height count as protected.
        /// </summary>
        public static bool SummitProtected(double bodyY,double summitY,double clearance=40)=>bodyY>=summitY-clearance;
        public static double EnvironmentDose(double rate,double seconds,bool insideBiome,bool raining,double exposed){
            return insideBiome&&raining?Dose(rate,seconds,exposed,false,false):0;
        }
        /// <summary>
        /// elapsed is continuous exposure time capped at PoisonExposureDelay, and null when
        /// unexposed. The first exposed call only starts the timer. For example, elapsed 1.5 and
        /// seconds 1 leave 0.5 dosed seconds and cap elapsed at 2.
        /// </summary>
        public static double ContinuousExposureDose(double rate,double seconds,bool exposed,double exposure,ref double? elapsed){
            if(!exposed||exposure<=0){elapsed=null;return 0;}
            if(elapsed==null){elapsed=0;return 0;}
            double before=elapsed.Value;
            elapsed=Math.Min(PoisonExposureDelay,before+seconds);
            double effective=Math.Max(0,seconds-(PoisonExposureDelay-before));
            return Dose(rate,effective,exposure,false,false);
        }
        /// <summary>
        /// Seconds are floored at 0 and exposure is clamped to [0,1]; contact required but not
        /// recent yields 0.
        /// </summary>
        public static double Dose(double rate,double seconds,double exposed,bool requireContact,bool contactRecent){ if(requireContact&&!contactRecent)return 0; return rate*Math.Max(0,seconds)*Math.Max(0,Math.Min(1,exposed)); }
    }
    public sealed class RainGeometry {
        private sealed class MeshData { public V3[] vertices; public int[] triangles; }
        /// <summary>
        /// Bounds and matrices are snapshots taken at scan time; null data means only the top of
        /// the bounds is used.
        /// </summary>
        private sealed class Roof { public Bounds bounds; public Matrix4x4 inverse; public Matrix4x4 forward; public MeshData data; }
        /// <summary>
        /// Converted data is cached per shared mesh, with null stored for unreadable meshes so they
        /// are not converted again; scratch holds up to 64 hits.
        /// </summary>
        private readonly Dictionary<Mesh,MeshData> meshes=new Dictionary<Mesh,MeshData>(); private readonly List<Roof> roofs=new List<Roof>(); private readonly RaycastHit[] scratch=new RaycastHit[64];
        public readonly RainColumnCache VisualColumns=new RainColumnCache();
        /// <summary>
        /// highestRoof covers every active renderer, not only canopies, so casts from above it
        /// start clear. The five offsets give exposure in steps of 0.2.
        /// </summary>
        private float highestRoof; private float nextEmptyRetry; private static readonly Vector3[] ExposureOffsets=new[]{Vector3.zero,Vector3.right*0.28f,Vector3.left*0.28f,Vector3.forward*0.28f,Vector3.back*0.28f};
        private Transform root; private Vector3 previousPosition; private Vector3 previousScale; private Quaternion previousRotation;
        public long WorldQueries{get;private set;} public long TriangleTests{get;private set;}
        public int PreciseCanopies{get;private set;}
        public int ApproximateCanopies{get;private set;}

        public void SetRoot(Transform value){
            // Skips rebuilding for the same live root moved under 1 mm and 0.01° with unchanged
            // scale, unless the last scan found no canopy and its 5 s retry window has passed.
            if(root==value&&value&&(roofs.Count>0||Time.unscaledTime<nextEmptyRetry)&&Vector3.Distance(value.position,previousPosition)<.001f&&Quaternion.Angle(value.rotation,previousRotation)<.01f&&value.lossyScale==previousScale)return;
            // The mesh cache survives only when the root is unchanged.
            VisualColumns.Clear(); if(root!=value||!value)meshes.Clear(); root=value; roofs.Clear(); PreciseCanopies=0;
            ApproximateCanopies=0;
            highestRoof=0; if(!root)return;
            nextEmptyRetry=Time.unscaledTime+5; previousPosition=root.position; previousRotation=root.rotation; previousScale=root.lossyScale;
            // Only LOD0 renderers of each LOD group are used, so lower-detail copies are not added
            // twice.
            var detailRenderers=new HashSet<Renderer>();
            foreach(var group in root.GetComponentsInChildren<LODGroup>(true)){
                var levels=group.GetLODs();
                if(levels.Length>0)foreach(var renderer in levels[0].renderers)if(renderer)detailRenderers.Add(renderer);
            }
            foreach(var mr in root.GetComponentsInChildren<MeshRenderer>(true)){
                if(!mr.gameObject.activeInHierarchy)continue;
                if(mr.name.IndexOf("collider",StringComparison.OrdinalIgnoreCase)>=0)continue;
                highestRoof=Mathf.Max(highestRoof,mr.bounds.max.y);
                // A canopy has foliage or canopy in its own or an ancestor's name below root, or
                // uses the pine colony material.
                if(!NamedCanopy(mr.transform,root)&&!mr.sharedMaterials.Any(m=>m&&m.name.IndexOf("M_Foliage Pine colony",StringComparison.OrdinalIgnoreCase)>=0))continue;
                if(mr.GetComponentInParent<LODGroup>()&&!detailRenderers.Contains(mr))continue;
                var filter=mr.GetComponent<MeshFilter>(); if(!filter||!filter.sharedMesh)continue;
                var shared=filter.sharedMesh;
                if(!meshes.TryGetValue(shared,out var data)){ data=null; if(shared.isReadable){ try{data=new MeshData{vertices=shared.vertices.Select(v=>new V3(v.x,v.y,v.z)).ToArray(),triangles=shared.triangles};}catch{data=null;} } meshes.Add(shared,data); }
                roofs.Add(new Roof{bounds=mr.bounds,inverse=mr.transform.worldToLocalMatrix,forward=mr.transform.localToWorldMatrix,data=data}); if(data!=null)PreciseCanopies++;else ApproximateCanopies++;
            }
        }
        static bool NamedCanopy(Transform node,Transform stop){
            // Walks upward, stopping before stop itself.
            for(; node&&node!=stop; node=node.parent){
                var name=node.name;
                if(name.IndexOf("foliage",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("canopy",StringComparison.OrdinalIgnoreCase)>=0)return true;
            }
            return false;
        }
        /// <summary>
        /// Triggers, characters, body parts and items never block rain.
        /// </summary>
        static bool Ignore(Collider collider)=>!collider||collider.isTrigger||collider.GetComponentInParent<Bodypart>()!=null||collider.GetComponentInParent<Character>()!=null||collider.GetComponentInParent<Item>()!=null;
        public bool WorldHit(Vector3 origin,Vector3 direction,float max,out RaycastHit nearest){
            WorldQueries++; nearest=default; int count=Physics.RaycastNonAlloc(origin,direction,scratch,max,~0,QueryTriggerInteraction.Ignore); var hits=scratch;
            // A full buffer may have dropped hits, so the query repeats without a limit.
            if(count==scratch.Length){hits=Physics.RaycastAll(origin,direction,max,~0,QueryTriggerInteraction.Ignore);count=hits.Length;}
            bool found=false; float best=max;
            for(int i=0;i<count;i++)if(!Ignore(hits[i].collider)&&hits[i].distance<=best){nearest=hits[i];best=hits[i].distance;found=true;} return found;
        }
        public bool FirstRoof(Vector3 origin,float max,out float distance){
            // distance starts at the world hit or max, and each roof can only shorten it.
            bool world=WorldHit(origin,Vector3.down,max,out var w); distance=world?w.distance:max;
            foreach(var roof in roofs){
                // Skips roofs whose XZ bounds miss the origin or whose height span misses
                // [origin.y-max, origin.y].
                var b=roof.bounds; if(origin.x<b.min.x||origin.x>b.max.x||origin.z<b.min.z||origin.z>b.max.z||origin.y-max>b.max.y||origin.y<b.min.y)continue;
                // Treated as flat at the top of its bounds; an origin below that top gives a
                // negative y and is ignored.
                if(roof.data==null){ float y=origin.y-b.max.y; if(y>=0&&y<distance){distance=y;world=true;} continue; }
                var lo=roof.inverse.MultiplyPoint3x4(origin); var dir=roof.inverse.MultiplyVector(Vector3.down); var localOrigin=new V3(lo.x,lo.y,lo.z); var localDirection=new V3(dir.x,dir.y,dir.z);
                var v=roof.data.vertices; var tris=roof.data.triangles;
                // Each hit passes the current distance as max, so later roofs only win when
                // strictly nearer; triangles are tested in mesh-local space along the unnormalised
                // local down, so d is still the world distance along down.
                for(int i=0;i+2<tris.Length;i+=3){TriangleTests++;if(RainMath.Triangle(localOrigin,localDirection,v[tris[i]],v[tris[i+1]],v[tris[i+2]],distance,out var d)){distance=(float)d;world=true;}}
            }
            return world;
        }
        public bool VisualLifetime(Vector3 point,float travel,float speed,out float lifetime)
        {
            lifetime=0f;
            // The lambda returns the height of the first surface below a point at least 544 above
            // the band and 2 above every roof, or negative infinity when nothing is hit.
            if(!VisualColumns.Get(point.x,point.z,point.y,(x,z,bandY)=>{
                float origin=Mathf.Max(highestRoof+2f,bandY+544f);
                return FirstRoof(new Vector3(x,origin,z),origin-bandY+travel+1f,out float roof)?origin-roof:float.NegativeInfinity;
            },out float fall))return false;
            if(fall>=point.y-0.025f)return false;
            // For example, point.y 10, surface 4, travel 20 and speed 10 give min(20, 5.975)/10 =
            // 0.5975 s. With no surface, the lifetime is travel/speed.
            lifetime=Mathf.Min(travel,point.y-fall-0.025f)/speed;
            return lifetime>=0.025f;
        }
        /// <summary>
        /// Casts down from at least 512 above, ending 4 cm above the point so the surface under it
        /// does not count.
        /// </summary>
        public bool SkyOpen(Vector3 point){ float ignored; float high=Mathf.Max(512f,highestRoof-point.y+2f); return !FirstRoof(point+Vector3.up*high,high-0.04f,out ignored); }
        /// <summary>
        /// True when the ground within 700 below belongs to the segment's hierarchy.
        /// </summary>
        public bool OnBiome(Character c,Transform segment){ RaycastHit hit; return segment&&WorldHit(c.Center+Vector3.up*0.1f,Vector3.down,700f,out hit)&&hit.collider.transform.IsChildOf(segment); }
        public float Exposure(Character c){
            var spine=c.refs.ragdoll.partList.FirstOrDefault(p=>p&&p.partType==BodypartType.Torso);
            var rigidbody=spine?spine.Rig:null;
            // Without a torso rigidbody, 0.65 above Center is used; the sample is then raised
            // 0.12.
            var center=(rigidbody?rigidbody.worldCenterOfMass:c.Center+Vector3.up*.65f)+Vector3.up*.12f;
            return ExposureAt(center);
        }
        public float ExposureAt(Vector3 point){
            // For example, 3 open samples give 0.6.
            int open=0; foreach(var p in ExposureOffsets)if(SkyOpen(point+p))open++; return open/5f;
        }
    }
}
