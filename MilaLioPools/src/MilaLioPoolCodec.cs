/*
 * Decodes a binary pool catalog into triangulated height grids and reports the interpolated bed
 * height and water level at a point in generation space. Read validates the header and reads each
 * patch's vertex bed heights and per-triangle water levels in stream order. It keeps the first
 * patch as the field's own grid and the rest in patches. Query tries those extra patches first, so
 * where grids overlap the earliest one wins.
 */
using System;
using System.IO;

namespace MilaLioPools{
/// <summary>One independent sculpted pool. Coordinates are generation-space relative,
/// not Unity world. Water contains two half-texel cells: primary triangle then opposite.
/// WaterLevel below -90000 is absent.</summary>
[Serializable] public class PoolPatch
{
    public int schema,seed,nx,nz,regions;
    public float x0,z0,dx,dz;
    /// <summary>
    /// bed is row-major with one height per vertex (index z*nx+x); water holds two triangle levels
    /// per cell, in the same cell order.
    /// </summary>
    public float[] bed,water;
    /// <summary>Structural preflight for the patch bounds and grids.</summary>
    public bool ShapeValid=>nx>1&&nz>1&&dx>0&&dz>0&&bed!=null&&water!=null&&bed.Length==nx*nz&&water.Length==(nx-1)*(nz-1)*2;
    public bool Query(float x,float z,out float bottom,out float level)
    {
        bottom=level=0;float fx=(x-x0)/dx,fz=(z-z0)/dz;
        if(float.IsNaN(fx)||float.IsNaN(fz)||fx<0||fz<0||fx>=nx-1||fz>=nz-1)return false;
        int cx=(int)Math.Floor(fx),cz=(int)Math.Floor(fz);int i=cz*nx+cx;float lx=fx-cx,lz=fz-cz;
        // Example: nx=3, fx=1.25 and fz=0.5 give cell (1,0), vertex i=1 and lx+lz=0.75, so the
        // lower triangle and water slot (0*2+1)*2+0=2 are used.
        bool upper=lx+lz>1;int c=(cz*(nx-1)+cx)*2+(upper?1:0);
        level=water[c];
        if(level<-90000)return false;
        // Barycentric weights over the chosen triangle, summing to 1 in both branches; the example
        // above yields bed[1]*0.25+bed[4]*0.5+bed[2]*0.25.
        bottom=upper?bed[i+1]*(1-lz)+bed[i+nx]*(1-lx)+bed[i+nx+1]*(lx+lz-1):
            bed[i]*(1-lx-lz)+bed[i+nx]*lz+bed[i+1]*lx;
        return level-bottom>.015f;
    }
}
[Serializable] public sealed class PoolField:PoolPatch
{
    public PoolPatch[] patches;
    public static PoolField Read(byte[] bytes)
    {
        if(bytes==null||bytes.Length>16000000)throw new InvalidDataException("Pool catalog length");
        using var r=new BinaryReader(new MemoryStream(bytes));
        if(r.ReadUInt32()!=0x32504650u)throw new InvalidDataException("Pool catalog signature");
        int patchCount=r.ReadInt32(),count=r.ReadInt32(),seed=r.ReadInt32();
        // The header holds the number of patches stored (1 to 5), while count is the expected
        // total of regions across them.
        if(patchCount<1||patchCount>5||count<1||count>64||seed<0)throw new InvalidDataException("Pool catalog header");
        var all=new PoolPatch[patchCount];long total=0;
        for(int p=0;p<patchCount;p++)
        {
            var q=new PoolPatch{schema=1,nx=r.ReadInt32(),nz=r.ReadInt32(),x0=r.ReadSingle(),z0=r.ReadSingle(),dx=r.ReadSingle(),dz=r.ReadSingle(),regions=r.ReadInt32(),seed=r.ReadInt32()};
            if(q.nx<2||q.nx>512||q.nz<2||q.nz>512||!Finite(q.x0)||!Finite(q.z0)||!Finite(q.dx)||!Finite(q.dz)||q.dx<=0||q.dz<=0||q.regions<1||q.regions>64||q.seed<0)throw new InvalidDataException("Pool field dimensions");
            int bc=q.nx*q.nz,wc=(q.nx-1)*(q.nz-1)*2;long required=(long)(bc+wc)*4;
            // Remaining bytes are checked before allocating, so a truncated stream fails before
            // large arrays are built; the 512 caps keep nx*nz far from int overflow.
            if(required>r.BaseStream.Length-r.BaseStream.Position)throw new EndOfStreamException();
            q.bed=new float[bc];q.water=new float[wc];
            for(int i=0;i<bc;i++)
            {
                q.bed[i]=r.ReadSingle();
                if(!Finite(q.bed[i])||Math.Abs(q.bed[i])>10000)throw new InvalidDataException("Pool bed coordinate");
            }
            for(int i=0;i<wc;i++)
            {
                q.water[i]=r.ReadSingle();
                if(!Finite(q.water[i])||Math.Abs(q.water[i])>100000)throw new InvalidDataException("Pool water coordinate");
            }
            all[p]=q;total+=q.regions;
        }
        // Per-patch region counts must add up to the header count, and no bytes may follow the
        // last patch.
        if(total!=count||r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Pool catalog totals/trailing data");
        var p0=all[0];
        var f=new PoolField{schema=patchCount==1?1:2,regions=count,seed=seed,nx=p0.nx,nz=p0.nz,x0=p0.x0,z0=p0.z0,dx=p0.dx,dz=p0.dz,bed=p0.bed,water=p0.water,patches=new PoolPatch[patchCount-1]};
        for(int p=1;p<patchCount;p++)f.patches[p-1]=all[p];
        return f;
    }
    static bool Finite(float f)=>!float.IsNaN(f)&&!float.IsInfinity(f);
    public bool Valid=>ShapeValid&&(schema==1||(schema==2&&patches!=null&&patches.Length>=1&&patches.Length<=4&&Array.TrueForAll(patches,p=>p!=null&&p.schema==1&&p.ShapeValid)));
    /// <summary>
    /// Hides PoolPatch.Query rather than overriding it, so this patch-aware lookup runs only
    /// through a PoolField-typed reference.
    /// </summary>
    public new bool Query(float x,float z,out float bottom,out float level)
    {
        if(patches!=null)foreach(var patch in patches)if(patch.Query(x,z,out bottom,out level))return true;
        return base.Query(x,z,out bottom,out level);
    }
}
}
