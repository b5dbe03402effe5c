/*
 * Rules and serialisable records for a static burst between two characters. StaticBurstRules
 * validates charges in [0, 1], decides eligibility, injury and launch force, and checks timestamp
 * freshness. StaticBurstEvent carries a proposed burst and validates itself against a protocol and
 * epoch; the ledger and owner state hold arrays for serialisation. StaticBurstReceipts records per
 * token a consumption and then a launch, each at most once, and can snapshot them and look them up
 * in a received snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MilaLio
{
    public static class StaticBurstRules
    {
        public const float ChargedThreshold=.3f,BaseForce=400f,MaximumForce=1200f;
        public const double OfferLifetime=8,LaunchLifetime=5;
        public static bool Charge(float q)=>!float.IsNaN(q)&&!float.IsInfinity(q)&&q>=0&&q<=1;
        public static bool Charged(float q)=>Charge(q)&&q>ChargedThreshold;
        /// <summary>
        /// Both charges must be positive and at least one above 0.3: 0.31 with 0.05 qualifies, 0.3
        /// with 0.3 does not.
        /// </summary>
        public static bool Eligible(float a,float b)=>Charge(a)&&Charge(b)&&a>0&&b>0&&(Charged(a)||Charged(b));
        /// <summary>
        /// Injury is a third of the own charge, e.g. 0.6 gives 0.2; an invalid charge gives 0.
        /// </summary>
        public static float Injury(float own)=>Charge(own)?own/3f:0;
        /// <summary>
        /// Force rises linearly from 400 at 0.3 or below to 1200 at 1: 0.65 gives (0.35 / 0.7) =
        /// 0.5, so 800.
        /// </summary>
        public static float Force(float highest)=>BaseForce+(MaximumForce-BaseForce)*Math.Max(0,Math.Min(1,(highest-ChargedThreshold)/(1-ChargedThreshold)));
        /// <summary>
        /// then may be at most 0.5 ahead of now and at most age behind it.
        /// </summary>
        public static bool Fresh(double then,double now,double age)=>!double.IsNaN(then)&&!double.IsInfinity(then)&&then<=now+.5&&now-then<=age;
    }

    [Serializable]
    public sealed class StaticBurstEvent
    {
        public string token,protocol,epoch;public int a,b,actorA,actorB,phase;
        public float qa,qb,x,y,z,dx,dy,dz;public double createdAt,committedAt,lastSent;
        /// <summary>
        /// Token must be a 32-hex-digit GUID, views and actors positive and pairwise distinct,
        /// phase 0 or 1, charges valid, and every coordinate finite and below one million in
        /// magnitude.
        /// </summary>
        public bool Valid(string expectedProtocol,string expectedEpoch)
        {
            Guid guid;
            return protocol==expectedProtocol&&epoch==expectedEpoch&&!string.IsNullOrEmpty(epoch)
                &&Guid.TryParseExact(token,"N",out guid)&&a>0&&b>0&&a!=b&&actorA>0&&actorB>0&&actorA!=actorB
                &&(phase==0||phase==1)&&StaticBurstRules.Charge(qa)&&StaticBurstRules.Charge(qb)
                &&new[]{x,y,z,dx,dy,dz}.All(f=>!float.IsNaN(f)&&!float.IsInfinity(f)&&Math.Abs(f)<1000000);
        }
    }
    [Serializable]
    public sealed class StaticBurstLedger
    {
        public string protocol,epoch;
        public StaticBurstEvent[]records=new StaticBurstEvent[0];
    }
    [Serializable]
    public sealed class StaticBurstReceipt
    {
        public string token;public float consumed;public bool launched;
    }
    [Serializable]
    public sealed class StaticBurstOwnerState
    {
        public string protocol,epoch;public int view,actor;
        public StaticBurstReceipt[]receipts=new StaticBurstReceipt[0];
    }
    public sealed class StaticBurstReceipts
    {
        private readonly List<StaticBurstReceipt>records=new List<StaticBurstReceipt>();
        public int Count=>records.Count;
        public void Clear()=>records.Clear();
        /// <summary>
        /// Returns false, with any existing receipt in the out value, when the token was already
        /// consumed or the charge is invalid. At the 64-record cap the first launched receipt is
        /// evicted; with none launched, the new token is refused.
        /// </summary>
        public bool Consume(string token,float own,out StaticBurstReceipt receipt)
        {
            receipt=records.FirstOrDefault(r=>r.token==token);
            if(receipt!=null||!StaticBurstRules.Charge(own))return false;
            if(records.Count>=64){
                var placed=records.FirstOrDefault(r=>r.launched);if(placed==null)return false;
                records.Remove(placed);
            }
            records.Add(receipt=new StaticBurstReceipt{token=token,consumed=own});return true;
        }
        public bool Launch(string token,out StaticBurstReceipt receipt)
        {
            receipt=records.FirstOrDefault(r=>r.token==token);
            // A token launches at most once and only after it has been consumed.
            if(receipt==null||receipt.launched)return false;receipt.launched=true;return true;
        }
        /// <summary>
        /// Copies each receipt, so later changes to the records leave the snapshot unchanged.
        /// </summary>
        public StaticBurstOwnerState Snapshot(string protocol,string epoch,int view,int actor)=>new StaticBurstOwnerState{protocol=protocol,epoch=epoch,view=view,actor=actor,
            receipts=records.Select(r=>new StaticBurstReceipt{token=r.token,consumed=r.consumed,launched=r.launched}).ToArray()};
        public static StaticBurstReceipt Find(StaticBurstOwnerState state,string protocol,string epoch,int view,int actor,string token)
        {
            // The state must match protocol, epoch, view and actor exactly and hold at most 64
            // receipts, otherwise nothing is found.
            if(state==null||state.protocol!=protocol||state.epoch!=epoch||state.view!=view||state.actor!=actor
               ||state.receipts==null||state.receipts.Length>64)return null;
            return state.receipts.FirstOrDefault(r=>r!=null&&r.token==token&&StaticBurstRules.Charge(r.consumed));
        }
    }
}
