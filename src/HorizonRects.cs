/*
 * Packs terrain meshes into compact vertex bytes and per-quad bytes, replacing each quad's two
 * four-corner rectangles with 16-bit indices into a shared, deduplicated rectangle table. Pixels
 * lays that table out as texture data, and Changed tells the caller it must be laid out again.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Vintagestory.API.Client;

namespace BravaNix.Horizons;

public sealed class HorizonRects
{
    public const int Width=1024,Stride=12,QuadBytes=4*4,Margin=1<<14;
    /// <summary>
    /// Entry 0 is kept through Clear.
    /// </summary>
    readonly Dictionary<ulong,int> indices=new(){[0]=0};
    readonly List<ulong> rects=[0];
    public bool Changed{get;private set;}
    public void Clear()
    {
        indices.Clear();
        indices[0]=0;
        rects.RemoveRange(1,rects.Count-1);
        Changed=true;
    }
    /// <summary>
    /// Each corner float is rounded to steps of 1/32768 and its low 16 bits stored, with corner n
    /// in bits 16n; 0.5 becomes 16384. The table is capped at 65536 entries, so every index fits in
    /// a ushort.
    /// </summary>
    int index(int[] values,int offset)
    {
        var key=0uL;
        for(var corner=0;corner<4;corner++)
        {
            var value=(int)MathF.Round(BitConverter.Int32BitsToSingle(values[offset+corner])*(1<<15))&0xFFFF;
            key|=(ulong)value<<corner*16;
        }
        if(indices.TryGetValue(key,out var existing)) return existing;
        if(rects.Count>ushort.MaxValue) throw new InvalidOperationException("Horizons ran out of atlas rectangle indices.");
        indices[key]=rects.Count;
        rects.Add(key);
        Changed=true;
        return rects.Count-1;
    }
    public (byte[] Vertices,byte[] Quads) Pack(MeshData mesh,float unit)
    {
        var rectangles=mesh.CustomInts.Values;
        var vertices=new byte[mesh.VerticesCount*Stride];
        var quads=new byte[mesh.VerticesCount/4*QuadBytes];
        for(var i=0;i<mesh.VerticesCount;i++)
        {
            var destination=vertices.AsSpan(i*Stride,Stride);
            var values=System.Runtime.InteropServices.MemoryMarshal.Cast<byte,ushort>(destination);
            // Horizontal positions are counted in units and shifted by Margin so negatives
            // survive: with unit 1/32, x=-2 gives -64+16384=16320. Heights are in eighths, and
            // out-of-range values saturate.
            values[0]=(ushort)Math.Clamp(MathF.Round(mesh.xyz[i*3]/unit)+Margin,0,ushort.MaxValue);
            values[1]=(ushort)Math.Clamp(MathF.Round(mesh.xyz[i*3+1]*8),0,ushort.MaxValue);
            values[3]=(ushort)Math.Clamp(MathF.Round((mesh.CustomFloats?.Values[i]??mesh.xyz[i*3+1])*8),0,ushort.MaxValue);
            values[2]=(ushort)Math.Clamp(MathF.Round(mesh.xyz[i*3+2]/unit)+Margin,0,ushort.MaxValue);
            System.Runtime.InteropServices.MemoryMarshal.Write(destination[8..],in rectangles[i*10+9]);
        }
        // Each quad takes its colour and flags from its first vertex, then that vertex's rectangle
        // int and the two table indices, 16 bytes in all.
        for(var quad=0;quad<mesh.VerticesCount/4;quad++)
        {
            var first=quad*4;
            var destination=quads.AsSpan(quad*QuadBytes,QuadBytes);
            mesh.Rgba.AsSpan(first*4,4).CopyTo(destination);
            System.Runtime.InteropServices.MemoryMarshal.Write(destination[4..],in mesh.Flags[first]);
            System.Runtime.InteropServices.MemoryMarshal.Write(destination[8..],in rectangles[first*10]);
            var value=(ushort)index(rectangles,first*10+1);
            System.Runtime.InteropServices.MemoryMarshal.Write(destination[12..],in value);
            value=(ushort)index(rectangles,first*10+5);
            System.Runtime.InteropServices.MemoryMarshal.Write(destination[14..],in value);
        }
        return (vertices,quads);
    }
    public int[] Pixels(out int height)
    {
        // Two ints per rectangle in rows of 1024, with the height rounded up to a power of two:
        // 600 rectangles fill 1200 ints, which is two rows.
        height=(int)Math.Max(1u,BitOperations.RoundUpToPowerOf2((uint)((rects.Count*2+Width-1)/Width)));
        var result=new int[Width*height];
        for(var i=0;i<rects.Count;i++)
        {
            result[i*2]=unchecked((int)rects[i]);
            result[i*2+1]=unchecked((int)(rects[i]>>32));
        }
        Changed=false;
        return result;
    }
}
