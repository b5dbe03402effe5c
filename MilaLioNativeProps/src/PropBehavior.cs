/*
 * Parses a versioned binary catalog of prop sites and, from version 3, a fixed camp clearing
 * layout. It also provides two timers used alongside that data. Read consumes the header, grass
 * settings, per-site records and the optional camp section strictly in order, and throws
 * InvalidDataException on any non-finite, out-of-range or leftover value. GrassStrikeClock
 * releases one dose a fixed delay after each Begin and has a separate visual window. PlantClock
 * counts down random intervals between a minimum and a maximum.
 */
using System;
using System.IO;

namespace MilaLioNativeProps
{
/// <summary>
/// ny defaults to 1, so catalogs before version 5, which store no normal, leave each site with the
/// upward unit normal (0,1,0).
/// </summary>
public sealed class PropSite{public int kind,zone,room,group;public float x,y,z,yaw,scale,nx,nz,ny=1;}
public sealed class CampSite{public int kind,model,requirement;public float x,y,z,nx,ny,nz,yaw,scale;}

public sealed class PropCatalog
{
    public int seed;
    public float radius;
    public float amount;
    public float interval;
    public float intervalMax;
    public PropSite[] sites;
    /// <summary>
    /// Starts empty so catalogs below version 3 return a zero-length camp array rather than null.
    /// </summary>
    public CampSite[] camp = new CampSite[0];
    public static PropCatalog Read(byte[] bytes)
    {
        using(MemoryStream s=new MemoryStream(bytes))
        using(BinaryReader r=new BinaryReader(s))
        {
            if(r.ReadInt32()!=0x504E4650)throw new InvalidDataException("Native prop catalog signature");
            int version=r.ReadInt32();
            if(version<1 || version>5)throw new InvalidDataException("Native prop catalog version");
            PropCatalog c=new PropCatalog{seed=r.ReadInt32()};
            int count=r.ReadInt32();
            if(count<1 || count>2000)throw new InvalidDataException("Native prop count");
            c.radius=r.ReadSingle();c.amount=r.ReadSingle();c.interval=r.ReadSingle();
            // Version 1 stores no maximum, so the range collapses to the single interval and
            // spacing becomes fixed.
            c.intervalMax=version>=2?r.ReadSingle():c.interval;
            if(!Finite(c.intervalMax) || c.intervalMax<c.interval || c.intervalMax>30)throw new InvalidDataException("Grass interval range");
            if(!(Finite(c.radius)&&Finite(c.amount)&&Finite(c.interval)&&c.radius>=1&&c.radius<=10&&
                c.amount>0&&c.amount<=0.25f&&c.interval>=0.25f&&c.interval<=30))throw new InvalidDataException("Grass dose settings");
            c.sites=new PropSite[count];
            for(int i=0;i<count;i++)
            {
                PropSite p=new PropSite{kind=r.ReadInt32(),zone=r.ReadInt32(),room=r.ReadInt32(),group=r.ReadInt32(),
                    x=r.ReadSingle(),y=r.ReadSingle(),z=r.ReadSingle(),yaw=r.ReadSingle(),scale=r.ReadSingle()};
                // A site has a room exactly when its zone is 2, and a group exactly when its kind
                // is 0; a mismatch either way rejects the file.
                if(p.kind<0||p.kind>5||p.zone<0||p.zone>2||(p.zone==2)!=(p.room>=0)||(p.kind==0)!=(p.group>=0) ||
                    !Finite(p.x)||!Finite(p.y)||!Finite(p.z)||!Finite(p.yaw)||!Finite(p.scale)||p.scale<0.5f||p.scale>2)
                    throw new InvalidDataException("Invalid native prop site " + i);
                if(version>=5)
                {
                    p.nx=r.ReadSingle();p.ny=r.ReadSingle();p.nz=r.ReadSingle();
                    // The normal must be unit length, with squared length within 0.01 of 1, and
                    // mostly upward (ny at least 0.8). For example, (0.6, 0.8, 0) passes at the
                    // boundary.
                    if(!Finite(p.nx)||!Finite(p.ny)||!Finite(p.nz)||p.ny<0.8f||
                        Math.Abs(p.nx*p.nx+p.ny*p.ny+p.nz*p.nz-1)>0.01f)
                        throw new InvalidDataException("Invalid surface normal " + i);
                }
                c.sites[i]=p;
            }
            if(version>=3)
            {
                if(r.ReadInt32()!=0x50434650)throw new InvalidDataException("Camp catalog signature");
                int n=r.ReadInt32();
                // Version 3 has 5 tree, 4 food, 1 statue and 1 chest site, which makes 11.
                // Later versions add one backpack site, which makes 12.
                if(n!=(version==3?11:12))throw new InvalidDataException("Camp site count");
                c.camp=new CampSite[n];
                int trees=0,food=0,statues=0,chests=0,backpacks=0,players=0;
                for(int i=0;i<n;i++)
                {
                    CampSite k=new CampSite{kind=r.ReadInt32(),model=r.ReadInt32(),requirement=r.ReadInt32(),
                        x=r.ReadSingle(),y=r.ReadSingle(),z=r.ReadSingle(),nx=r.ReadSingle(),ny=r.ReadSingle(),nz=r.ReadSingle(),
                        yaw=r.ReadSingle(),scale=r.ReadSingle()};
                    // From version 4, kind 4 is allowed, trees may use models up to 11, and scale
                    // may go up to 2.5.
                    if(k.kind<0||k.kind>(version==3?3:4)||k.model<0||k.model>((k.kind==0&&version>=4)?11:3)||k.requirement<0||k.requirement>4||
                        !Finite(k.x)||!Finite(k.y)||!Finite(k.z)||!Finite(k.nx)||!Finite(k.ny)||!Finite(k.nz)||!Finite(k.yaw)||!Finite(k.scale)||k.scale<0.5f||k.scale>(version==3?2:2.5f)||k.ny<0.8f||
                        Math.Abs(k.nx*k.nx+k.ny*k.ny+k.nz*k.nz-1)>0.01f)throw new InvalidDataException("Invalid camp site");
                    if(k.kind==0)trees++;
                    else if(k.kind==1){if(k.requirement<1||(players&(1<<k.requirement))!=0)throw new InvalidDataException("Duplicate food slot");players|=1<<k.requirement;food++;}
                    else if(k.kind==2)statues++;
                    else if(k.kind==3)chests++;
                    else backpacks++;
                    // Only food slots may carry a requirement; every other kind must use 0.
                    if(k.kind!=1&&k.requirement!=0)throw new InvalidDataException("Invalid player requirement");
                    c.camp[i]=k;
                }
                // players must equal 30 (bits 1 to 4: 2+4+8+16), so each requirement 1 to 4 has
                // exactly one food slot. Version 3 has no backpack site; later versions have
                // exactly one.
                if(trees!=5||food!=4||statues!=1||chests!=1||backpacks!=(version==3?0:1)||players!=30)
                    throw new InvalidDataException("Incomplete camp clearing");
            }
            // Every byte must be consumed. A short file instead fails earlier, when BinaryReader
            // reads past the end.
            if(s.Position!=s.Length)throw new InvalidDataException("Trailing native prop data");
            return c;
        }
    }
    /// <summary>
    /// Rejects NaN and both infinities, the only float values the range checks above would not
    /// catch.
    /// </summary>
    public static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
}

public sealed class GrassStrikeClock
{
    /// <summary>
    /// For example, Begin(10) schedules the dose at 10.18 and keeps the visual active until 10.55.
    /// </summary>
    public const double Windup=0.18,VisualDuration=0.55;
    private double doseAt=0,visualUntil;
    public bool Pending{get;private set;}
    public void Begin(double now)
    {
        if(double.IsNaN(now)||double.IsInfinity(now))throw new ArgumentOutOfRangeException();
        Pending=true;doseAt=now+Windup;visualUntil=now+VisualDuration;
    }
    public bool TakeDose(double now)
    {
        // The 1e-7 slack lets a time that lands on doseAt through rounding still count. Clearing
        // Pending makes each Begin yield at most one true.
        if(!Pending||now+1e-7<doseAt)return false;
        Pending=false;return true;
    }
    public bool VisualActive(double now){return now<visualUntil;}
    /// <summary>
    /// Negative infinity makes VisualActive false for any later time until the next Begin.
    /// </summary>
    public void Cancel(){Pending=false;visualUntil=double.NegativeInfinity;}
}

public sealed class PlantClock
{
    private readonly double minimum,maximum;
    private readonly Random random;
    private double remaining;
    public double Remaining{get{return remaining;}}
    public double LastInterval{get;private set;}

    /// <summary>
    /// With min equal to max, every interval equals period. A period below 0.25 or above 30 throws.
    /// </summary>
    public PlantClock(double period=2.0):this(period,period,new Random()){}
    public PlantClock(double min,double max,Random source)
    {
        if(double.IsNaN(min)||double.IsInfinity(min)||double.IsNaN(max)||double.IsInfinity(max)||
            min<0.25||max<min||max>30||source==null)throw new ArgumentOutOfRangeException();
        minimum=min;maximum=max;random=source;remaining=Next();
    }
    private double Next()
    {
        // NextDouble lies in [0,1), so intervals fall in [minimum, maximum) whenever the two
        // differ.
        LastInterval=minimum+(maximum-minimum)*random.NextDouble();
        return LastInterval;
    }

    public bool Tick(double dt)
    {
        if(double.IsNaN(dt)||double.IsInfinity(dt)||dt<0)throw new ArgumentOutOfRangeException();
        // A large dt counts as at most one second, so a long stall advances the countdown by no
        // more than that.
        remaining-=Math.Min(dt,1.0);
        if(remaining>1e-8)return false;
        // Overshoot carries into the next interval. For example, with remaining 0.3, dt 0.5 and a
        // new interval of 2.0, the countdown ends at 1.8. At most one firing happens per Tick.
        remaining+=Next();
        return true;
    }
}
}
