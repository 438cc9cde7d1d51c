/*
 * Packs many small terrain meshes into shared GPU pools and draws them together. HorizonPools
 * picks or creates a HorizonPool near a mesh's origin. That pool reserves a page-aligned vertex
 * range and writes vertex data, per-quad data and per-page origin data into its buffers, while all
 * pools share one index buffer that only grows. Callers Queue ranges and then Draw; Release holds
 * a range until NextFrame has run three more times, and a pool is deleted once its last range is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace BravaNix.Horizons;

public sealed class HorizonPoolRange
{
    public int VertexStart{get;}
    public int VertexEnd{get;}
    public HorizonPoolRange(int vertexStart,int vertexEnd)
    {
        VertexStart=vertexStart;
        VertexEnd=vertexEnd;
    }
}

public sealed class HorizonPool
{
    /// <summary>
    /// Ranges start on multiples of 64 vertices so that each page entry in the page texture belongs
    /// to a single mesh and can carry that mesh's own offset and scale.
    /// </summary>
    public const int PageVertices=64;
    public int X{get;}
    public int Y{get;}
    public int Z{get;}
    readonly int vertexArray,vertexBuffer,quadTexture,quadBuffer,pageTexture,pageBuffer;
    readonly int vertexCapacity,maxParts,stride,quadBytes;
    readonly List<HorizonPoolRange> ranges=new();
    /// <summary>
    /// Queue fills the per-draw index counts and base vertices. Offsets is never written, so each
    /// draw reads the shared index buffer from its start, and the base vertex moves it onto the
    /// range.
    /// </summary>
    readonly int[] sizes;
    readonly int[] baseVertices;
    readonly nint[] offsets;
    int vertexEnd,queued;
    public int VertexArray=>vertexArray;
    public bool IsEmpty=>ranges.Count==0;
    public int Queued=>queued;
    public HorizonPool(int x,int y,int z,int vertices,int maxParts,bool sections)
    {
        this.X=x;
        this.Y=y;
        this.Z=z;
        this.maxParts=maxParts;
        vertexCapacity=(vertices+PageVertices-1)/PageVertices*PageVertices;
        if(!sections)
        {
            stride=HorizonRects.Stride;
            quadBytes=HorizonRects.QuadBytes;
        }
        else
        {
            stride=HorizonSections.Stride;
            quadBytes=HorizonSections.QuadBytes;
        }
        vertexArray=HorizonGl.GenVertexArray();
        vertexBuffer=HorizonGl.GenBuffer();
        HorizonGl.BindVertexArray(vertexArray);
        HorizonGl.BindBuffer(HorizonGl.ArrayBuffer,vertexBuffer);
        HorizonGl.BufferData(HorizonGl.ArrayBuffer,(nint)vertexCapacity*stride,HorizonGl.DynamicDraw);
        if(sections) HorizonSections.SetAttributes();
        else
        {
            HorizonGl.VertexAttribPointer(0,4,HorizonGl.UnsignedShort,false,stride,0);
            HorizonGl.VertexAttribPointer(1,4,HorizonGl.UnsignedByte,true,stride,8);
        }
        HorizonGl.BindVertexArray(0);
        HorizonGl.BindBuffer(HorizonGl.ArrayBuffer,0);
        (quadTexture,quadBuffer)=HorizonGl.GenBufferTexture(sections?HorizonGl.R32ui:HorizonGl.Rgba32ui,vertexCapacity/4*quadBytes);
        (pageTexture,pageBuffer)=HorizonGl.GenBufferTexture(HorizonGl.Rgba32f,vertexCapacity/PageVertices*16);
        sizes=new int[maxParts];
        offsets=new nint[maxParts];
        baseVertices=new int[maxParts];
    }
    /// <summary>
    /// Emits six indices per quad, as two triangles. For the second quad, with source 4, sections
    /// give 4,5,6,4,6,7 and rects give 4,6,5,4,7,6, the opposite winding.
    /// </summary>
    public static int[] QuadIndices(int vertices,bool sections)
    {
        var result=new int[vertices/4*6];
        for(var target=0;target<result.Length;target+=6)
        {
            var source=target/6*4;
            result[target]=source;
            result[target+1]=sections?source+1:source+2;
            result[target+2]=sections?source+2:source+1;
            result[target+3]=source;
            result[target+4]=sections?source+2:source+3;
            result[target+5]=sections?source+3:source+2;
        }
        return result;
    }
    (int Start,int Index)? reserve(int vertices)
    {
        if(ranges.Count>=maxParts) return null;
        var previous=0;
        for(var i=0;i<ranges.Count;i++)
        {
            var aligned=(previous+PageVertices-1)/PageVertices*PageVertices;
            if(ranges[i].VertexStart-aligned>=vertices) return(aligned,i);
            previous=ranges[i].VertexEnd;
        }
        var appended=(vertexEnd+PageVertices-1)/PageVertices*PageVertices;
        if(appended+vertices>vertexCapacity) return null;
        return(appended,ranges.Count);
    }
    /// <summary>
    /// The x, y, z origin relative to the pool and the unit are copied into every page the range
    /// covers, (count+63)/64 entries. Returns null before touching any buffer when nothing can be
    /// reserved.
    /// </summary>
    public HorizonPoolRange? TryAdd(byte[] vertices,byte[] quads,int x,int y,int z,float unit)
    {
        var count=vertices.Length/stride;
        var reserved=reserve(count);
        if(!reserved.HasValue) return null;
        var (vertexStart,index)=reserved.Value;
        HorizonGl.BindBuffer(HorizonGl.ArrayBuffer,vertexBuffer);
        HorizonGl.BufferSubData(HorizonGl.ArrayBuffer,(nint)vertexStart*stride,vertices);
        HorizonGl.BindBuffer(HorizonGl.ArrayBuffer,0);
        HorizonGl.BindBuffer(HorizonGl.TextureBuffer,quadBuffer);
        // Quad data is indexed by quad number, so the byte offset is vertexStart/4 quads;
        // page-aligned starts keep that division exact.
        HorizonGl.BufferSubData(HorizonGl.TextureBuffer,vertexStart/4*(nint)quadBytes,quads);
        var page=vertexStart/PageVertices;
        var uniforms=new float[(count+PageVertices-1)/PageVertices*4];
        for(var i=0;i<uniforms.Length;i+=4)
        {
            uniforms[i]=x;
            uniforms[i+1]=y;
            uniforms[i+2]=z;
            uniforms[i+3]=unit;
        }
        HorizonGl.BindBuffer(HorizonGl.TextureBuffer,pageBuffer);
        HorizonGl.BufferSubData(HorizonGl.TextureBuffer,page*16L,MemoryMarshal.AsBytes(uniforms.AsSpan()));
        HorizonGl.BindBuffer(HorizonGl.TextureBuffer,0);
        var range=new HorizonPoolRange(vertexStart,vertexStart+count);
        ranges.Insert(index,range);
        if(index==ranges.Count-1) vertexEnd=range.VertexEnd;
        return range;
    }
    public void Remove(HorizonPoolRange range)
    {
        // Removal is by reference, so releasing the same range twice throws. The tail falls back
        // to the last remaining range, which lets appends reuse the freed space.
        if(!ranges.Remove(range)) throw new InvalidOperationException("A Horizons mesh range was released twice.");
        vertexEnd=ranges.Count==0?0:ranges[^1].VertexEnd;
    }
    public void Queue(HorizonPoolRange range)
    {
        // Six indices per four vertices. The arrays hold maxParts entries, so that is the most
        // that can be queued between two Draw calls.
        sizes[queued]=(range.VertexEnd-range.VertexStart)/4*6;
        baseVertices[queued]=range.VertexStart;
        queued++;
    }
    public void Draw(int textureUnit)
    {
        HorizonGl.BindBufferTextures(textureUnit,quadTexture,pageTexture);
        HorizonGl.BindVertexArray(vertexArray);
        HorizonGl.MultiDrawElementsBaseVertex(sizes,offsets,queued,baseVertices);
        HorizonGl.BindVertexArray(0);
        queued=0;
    }
    public void Delete()
    {
        HorizonGl.DeleteVertexArray(vertexArray);
        HorizonGl.DeleteBuffer(vertexBuffer);
        HorizonGl.DeleteTexture(quadTexture);
        HorizonGl.DeleteBuffer(quadBuffer);
        HorizonGl.DeleteTexture(pageTexture);
        HorizonGl.DeleteBuffer(pageBuffer);
    }
}

public readonly record struct HorizonPoolMesh(HorizonPool Pool,HorizonPoolRange Range);

public sealed class HorizonPools:IDisposable
{
    public const int PackedTextureUnit=5;
    const int releaseFrames=3;
    readonly List<HorizonPool> pools=new();
    readonly Queue<(long Frame,HorizonPoolMesh Mesh)> released=new();
    readonly int maxParts,vertexCapacity,reach;
    readonly HorizonRects? rects;
    bool sections=>rects==null;
    int quadBuffer,quadVertices;
    long frame;
    public HorizonPools(int maxParts,int vertexCapacity,int reach,HorizonRects? rects=null)
    {
        this.maxParts=maxParts;
        this.vertexCapacity=vertexCapacity;
        this.reach=reach;
        this.rects=rects;
    }
    /// <summary>
    /// Rect meshes scale positions by size/32768, so size 1024 gives 1/32 per step; sections use
    /// their fixed unit and ignore size. The first pool within reach on every axis that has room
    /// takes the mesh. Otherwise a new pool is placed at this origin, sized for at least this mesh.
    /// </summary>
    public HorizonPoolMesh Add(MeshData mesh,int x,int y,int z,int size=0)
    {
        var unit=sections?HorizonSections.Unit:size/32768f;
        var (vertices,quads)=rects==null?HorizonSections.Pack(mesh):rects.Pack(mesh,unit);
        foreach(var pool in pools)
        {
            if(!near(pool,x,y,z)) continue;
            var added=pool.TryAdd(vertices,quads,x-pool.X,y-pool.Y,z-pool.Z,unit);
            if(added!=null) return new HorizonPoolMesh(pool,added);
        }
        var count=vertices.Length/(sections?HorizonSections.Stride:HorizonRects.Stride);
        var created=new HorizonPool(x,y,z,Math.Max(vertexCapacity,count),maxParts,sections);
        reserveQuads(Math.Max(vertexCapacity,count),created);
        pools.Add(created);
        return new HorizonPoolMesh(created,created.TryAdd(vertices,quads,0,0,0,unit)
            ?? throw new InvalidOperationException("A new Horizons mesh pool rejected its first mesh."));
    }
    bool near(HorizonPool pool,int x,int y,int z)=>Math.Abs(pool.X-x)<=reach&&Math.Abs(pool.Y-y)<=reach
        &&Math.Abs(pool.Z-z)<=reach;
    /// <summary>
    /// When a pool needs more vertices than the shared index buffer covers, a new buffer is filled
    /// and bound into every existing pool's vertex array, and only then is the old one deleted. The
    /// new pool, not yet listed, is bound in either case.
    /// </summary>
    void reserveQuads(int vertices,HorizonPool created)
    {
        if(vertices>quadVertices)
        {
            var old=quadBuffer;
            quadBuffer=HorizonGl.GenBuffer();
            quadVertices=vertices;
            HorizonGl.BindBuffer(HorizonGl.ElementArrayBuffer,quadBuffer);
            HorizonGl.BufferData(HorizonGl.ElementArrayBuffer,HorizonPool.QuadIndices(vertices,sections),
                HorizonGl.StaticDraw);
            HorizonGl.BindBuffer(HorizonGl.ElementArrayBuffer,0);
            foreach(var pool in pools) bindQuads(pool);
            if(old!=0) HorizonGl.DeleteBuffer(old);
        }
        bindQuads(created);
    }
    void bindQuads(HorizonPool pool)
    {
        HorizonGl.BindVertexArray(pool.VertexArray);
        HorizonGl.BindBuffer(HorizonGl.ElementArrayBuffer,quadBuffer);
        HorizonGl.BindVertexArray(0);
    }
    public void Release(HorizonPoolMesh mesh)=>released.Enqueue((frame,mesh));
    /// <summary>
    /// Frees ranges released at least three calls ago. The queue is in release order, so the first
    /// younger entry stops the loop. A pool left with no ranges has its GPU objects deleted and is
    /// dropped.
    /// </summary>
    public void NextFrame()
    {
        frame++;
        while(released.TryPeek(out var old)&&frame-old.Frame>=releaseFrames)
        {
            released.Dequeue();
            var pool=old.Mesh.Pool;
            pool.Remove(old.Mesh.Range);
            if(pool.IsEmpty)
            {
                pool.Delete();
                pools.Remove(pool);
            }
        }
    }
    public void Draw(IShaderProgram shader,Vec3d camera)
    {
        foreach(var pool in pools)
        {
            if(pool.Queued==0) continue;
            // Integer pool origin minus the double camera position is taken before the float cast,
            // so the offset stays small near the camera.
            shader.Uniform("origin",(float)(pool.X-camera.X),(float)(pool.Y-camera.Y),(float)(pool.Z-camera.Z));
            pool.Draw(PackedTextureUnit);
        }
    }
    public void Dispose()
    {
        foreach(var pool in pools) pool.Delete();
        pools.Clear();
        released.Clear();
        if(quadBuffer!=0) HorizonGl.DeleteBuffer(quadBuffer);
        quadBuffer=0;
    }
}
