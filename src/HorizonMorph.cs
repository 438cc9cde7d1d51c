/*
 * Maps a point in a fine terrain tile onto the surface of its coarser parent tile, so a height or
 * normal can be blended toward the parent. Height and Normal find the same parent cell and
 * triangle; Normal builds the parent normals on first use and caches them. Advance moves a blend
 * factor toward its target by at most elapsed/350 per call.
 */
using System;
using System.Numerics;

namespace BravaNix.Horizons;

public sealed class HorizonMorph
{
    TileKey key;
    ushort[] ground;
    ushort[] parent;
    Vector3[]? parentNormals;
    public const int GroundFlag = 1 << 12;
    const float transitionMilliseconds = 350f;
    public HorizonMorph(TileKey key,ushort[] ground,ushort[] parent)
    {
        this.key=key;
        this.ground=ground;
        this.parent=parent;
    }
    public float Height(float x,float y,float z)
    {
        var groundX=(int)MathF.Round(x/key.Step)+1;
        var groundZ=(int)MathF.Round(z/key.Step)+1;
        // Parent samples are twice as far apart, and an odd tile coordinate falls in the parent's
        // second half: with Step 2, Size 64 and odd X, x=10 gives (10+64)/4=18.5, so cell 18 and
        // u=0.5.
        var exactX=(x+(key.X&1)*key.Size)/(key.Step*2);
        var exactZ=(z+(key.Z&1)*key.Size)/(key.Step*2);
        // Clamping to cell 31 keeps offset+Samples+1 inside the grid at the far edge. There u can
        // exceed 1 and extrapolates.
        var cellX=Math.Min((int)exactX,31);
        var cellZ=Math.Min((int)exactZ,31);
        var u=exactX-cellX;
        var v=exactZ-cellZ;
        var offset=(cellZ+1)*HorizonProtocol.Samples+cellX+1;
        var nextX=(float)parent[offset+1];
        var opposite=(float)parent[offset+HorizonProtocol.Samples+1];
        var nextZ=(float)parent[offset+HorizonProtocol.Samples];
        float morph;
        // The cell is split on its diagonal; u>=v uses the triangle through this corner, the next
        // X sample and the opposite corner, otherwise the one through the next Z sample.
        if(u>=v){morph=parent[offset]+u*(nextX-parent[offset])+v*(opposite-nextX);}
        else{morph=parent[offset]+u*(opposite-nextZ)+v*(nextZ-parent[offset]);}
        // The result is y shifted by the gap between the parent surface and the nearest ground
        // sample; both grids have a one-sample border, hence the +1.
        return morph+y-ground[groundZ*HorizonProtocol.Samples+groundX];
    }
    public Vector3 Normal(float x,float z)
    {
        parentNormals??=HorizonMesh.VertexNormals(parent,key.Step*2);
        var exactX=(x+(key.X&1)*key.Size)/(key.Step*2);
        var exactZ=(z+(key.Z&1)*key.Size)/(key.Step*2);
        var cellX=Math.Min((int)exactX,31);
        var cellZ=Math.Min((int)exactZ,31);
        var u=exactX-cellX;
        var v=exactZ-cellZ;
        var offset=(cellZ+1)*HorizonProtocol.Samples+cellX+1;
        var next=parentNormals[offset+1];
        var opposite=parentNormals[offset+HorizonProtocol.Samples+1];
        var down=parentNormals[offset+HorizonProtocol.Samples];
        Vector3 normal;
        if(u>=v){normal=parentNormals[offset]+u*(next-parentNormals[offset])+v*(opposite-next);}
        else{normal=parentNormals[offset]+u*(opposite-down)+v*(down-parentNormals[offset]);}
        return Vector3.Normalize(normal);
    }
    public static float Advance(float current,float target,long elapsed)
    {
        var step=Math.Clamp(elapsed/transitionMilliseconds,0f,1f);
        return current+Math.Clamp(target-current,-step,step);
    }
}
