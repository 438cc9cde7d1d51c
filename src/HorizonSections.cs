/*
 * Packs section meshes into 24-byte vertices plus one int per quad, in the quad-based layout the
 * pools draw. Meshes already indexed as quads in the order 0,1,2,0,2,3 are copied vertex by
 * vertex. Any other index list is expanded so each triangle becomes its own quad, and
 * SetAttributes describes the vertex layout to the GPU.
 */
using System;
using Vintagestory.API.Client;

namespace BravaNix.Horizons;

public static class HorizonSections
{
    /// <summary>
    /// Bytes 0-7 hold four ushorts (three position axes and a rectangle field), 8-11 the UV, 12-15
    /// colour, 16-19 flags and 20-23 two more rectangle fields, matching SetAttributes.
    /// </summary>
    public const int Stride=4*2+2*2+4+4+2*2;
    public const int QuadBytes=4;
    /// <summary>
    /// With a margin of 16384 steps of 1/1024, positions from -16 to about 48 fit before
    /// saturating.
    /// </summary>
    public const float Unit=1/1024f;
    const int margin=1<<14;
    static bool isQuads(MeshData mesh)
    {
        if(mesh.VerticesCount%4!=0||mesh.IndicesCount!=mesh.VerticesCount/4*6) return false;
        for(int index=0,first=0;index<mesh.IndicesCount;index+=6,first+=4)
        {
            var values=mesh.Indices.AsSpan(index,6);
            if(values[0]!=first||values[1]!=first+1||values[2]!=first+2
                ||values[3]!=first||values[4]!=first+2||values[5]!=first+3) return false;
        }
        return true;
    }
    static int[] getTriangleCorners(MeshData mesh)
    {
        var result=new int[mesh.IndicesCount/3*4];
        var index=0;
        for(var write=0;write<result.Length;write+=4)
        {
            var first=mesh.Indices[index];
            var second=mesh.Indices[index+1];
            var third=mesh.Indices[index+2];
            result[write]=first;
            result[write+1]=second;
            result[write+2]=third;
            // Repeating the third corner makes the quad's second triangle (first, third, third)
            // collapse to zero area.
            result[write+3]=third;
            index+=3;
        }
        return result;
    }
    public static void SetAttributes()
    {
        HorizonGl.VertexAttribPointer(0,4,HorizonGl.UnsignedShort,false,Stride,0);
        HorizonGl.VertexAttribPointer(1,2,HorizonGl.UnsignedShort,false,Stride,8);
        HorizonGl.VertexAttribPointer(2,4,HorizonGl.UnsignedByte,true,Stride,12);
        HorizonGl.VertexAttribIPointer(3,1,HorizonGl.Int,Stride,16);
        HorizonGl.VertexAttribPointer(4,2,HorizonGl.UnsignedShort,false,Stride,20);
    }
    public static (byte[] Vertices,byte[] Quads) Pack(MeshData mesh)
    {
        var corners=isQuads(mesh)?null:getTriangleCorners(mesh);
        var count=corners?.Length??mesh.VerticesCount;
        var rectangles=mesh.CustomInts.Values;
        var rectangleStride=mesh.CustomInts.InterleaveStride/4;
        var vertices=new byte[count*Stride];
        var quads=new byte[count/4*QuadBytes];
        for(var target=0;target<count;target++)
        {
            var source=corners?[target]??target;
            var destination=vertices.AsSpan(target*Stride,Stride);
            var values=System.Runtime.InteropServices.MemoryMarshal.Cast<byte,ushort>(destination);
            for(var axis=0;axis<3;axis++)
            {
                values[axis]=(ushort)Math.Clamp(MathF.Round(mesh.xyz[source*3+axis]/Unit)+margin,0,ushort.MaxValue);
            }
            // UVs are scaled by 65536 and clamped, so 1.0 maps to 65535.
            values[4]=(ushort)Math.Clamp(MathF.Round(mesh.Uv[source*2]*(1<<16)),0,ushort.MaxValue);
            values[5]=(ushort)Math.Clamp(MathF.Round(mesh.Uv[source*2+1]*(1<<16)),0,ushort.MaxValue);
            mesh.Rgba.AsSpan(source*4,4).CopyTo(destination[12..]);
            System.Runtime.InteropServices.MemoryMarshal.Write(destination[16..],in mesh.Flags[source]);
            // The per-vertex rectangle fields are copied only when the interleave is five ints;
            // otherwise those slots stay zero.
            if(rectangleStride==5)
            {
                values[3]=(ushort)rectangles[source*5+3];
                values[10]=(ushort)rectangles[source*5+1];
                values[11]=(ushort)rectangles[source*5+2];
            }
            // Only the first corner of each quad writes the quad's rectangle int.
            if((target&3)==0)
            {
                System.Runtime.InteropServices.MemoryMarshal.Write(
                    quads.AsSpan(target/4*QuadBytes),in rectangles[source*rectangleStride]);
            }
        }
        return (vertices,quads);
    }
}
