/*
 * Integrates a charge over time and fires events from a phase that advances faster as charge
 * grows; each event starts a lock that holds off the next.
 */
using System;

namespace MilaLio;
public sealed class ElectricalModel
{
 public float Charge { get; private set; }
 public double Phase { get; private set; }
 public double LockRemaining { get; private set; }
 public bool Locked => LockRemaining > 0;
 public int EventCount { get; private set; }
 public static double Interval(float fraction, double multiplier=2.0) =>
     multiplier*(10.0-9.0*Math.Max(0.0,Math.Min(1.0,(fraction*100.0-1.0)/99.0)));
 public void Set(float value){Charge=Math.Max(0,Math.Min(1,value));if(Charge==0)Phase=0;}
 public void Reset(){Charge=0;Phase=0;LockRemaining=0;EventCount=0;}
 public void ClearStiffness(){Phase=0;LockRemaining=0;}
 public bool Tick(double dt,bool held,float gainPerSecond,float decayPerSecond,float cap,bool canAct,double intervalMultiplier=2.0,double lockDuration=1.0)
 {
  if(dt<0 || double.IsNaN(dt) || double.IsInfinity(dt))throw new ArgumentOutOfRangeException(nameof(dt));
  LockRemaining=Math.Max(0,LockRemaining-dt);
  Charge=(float)Math.Max(0,Math.Min(cap,Charge+((held?gainPerSecond:0)-decayPerSecond)*dt));
  if(Charge<=0){Phase=0;return false;}
  if(!canAct){Phase=0;LockRemaining=0;return false;}
  Phase+=dt/Interval(Charge,intervalMultiplier);
  // While locked, the phase keeps growing past one, so an event fires on the first tick after the
  // lock expires.
  if(Phase<1||Locked)return false;Phase%=1;LockRemaining=lockDuration;EventCount++;return true;
 }
}
