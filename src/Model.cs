/*
 * Defines how horizon tiles are addressed in a quadtree, what each tile holds per sample, and the
 * tile's compressed binary form. TileKey maps a level and grid position to a square of world space
 * whose side doubles with each level, and links each key to its parent and four children.
 * HorizonTile holds HorizonProtocol.Count samples in parallel arrays. Pack turns them into a
 * deflated version-5 stream, and Unpack reads that stream back in the same field order. Unpack
 * bounds the input and expanded sizes, then checks each decoded height, block id and layer stack
 * against sizeY.
 */
namespace BravaNix.Horizons;

public readonly record struct TileKey(int X, int Z, int Level)
{
    /// <summary>
    /// Sample spacing in world units: level 0 has one unit per sample and each higher level doubles
    /// it, so level 3 gives 8.
    /// </summary>
    public int Step => 1 << Level;
    public int Size => HorizonProtocol.Cells * Step;
    public int OriginX => X * Size;
    public int OriginZ => Z * Size;
    /// <summary>
    /// Halving the grid coordinates with an arithmetic shift floors them, so tiles (4,5) and (5,4)
    /// share the parent (2,2) one level up.
    /// </summary>
    public TileKey Parent => new(X >> 1, Z >> 1, Level + 1);

    /// <summary>
    /// Bit 0 of index adds one to X and bit 1 adds one to Z, so indices 0 to 3 cover the four
    /// quadrants; (3,5) at level 2 with index 3 gives (7,11) at level 1.
    /// </summary>
    public TileKey Child( int index ) => new(X * 2 + ( index & 1 ), Z * 2 + ( index >> 1 ), Level - 1);

    /// <summary>
    /// TileStore also uses this as the file name inside its directory, so it must stay unique per
    /// tile.
    /// </summary>
    public string FileName => $"{Level}_{X}_{Z}.bin";

    /// <summary>
    /// A key is valid when its level is in range and its origin, not its far edge, lies inside the
    /// world; the products are taken as long so large coordinates cannot overflow int.
    /// </summary>
    public bool Valid( int sizeX, int sizeZ )
    {
        return Level >= 0 && Level <= HorizonProtocol.MaxLevel
            && X >= 0 && Z >= 0 && ( long )X * Size < sizeX && ( long )Z * Size < sizeZ;
    }

    public override string ToString() => $"{Level}_{X}_{Z}";
}

/// <summary>
/// One vertical span of a sample column from Bottom up to Top, with its block id and light value.
/// </summary>
public readonly record struct HorizonLayer(ushort Bottom, ushort Top, int Block, int Light);

public sealed class HorizonTile( TileKey key )
{
    /// <summary>
    /// Cap of 4 MiB on the decompressed size Unpack accepts, so a small deflated payload cannot
    /// expand without bound.
    /// </summary>
    private const int maxRawBytes = 4 * 1024 * 1024;

    public TileKey Key { get; } = key;
    /// <summary>
    /// Each entry is one sample; a null entry packs the same as an empty array, and Unpack turns a
    /// zero count back into null.
    /// </summary>
    public HorizonLayer[][] Layers { get; } = new HorizonLayer[HorizonProtocol.Count][];
    public HorizonLayer[][] Vegetation { get; } = new HorizonLayer[HorizonProtocol.Count][];
    public ushort[] Ground { get; } = new ushort[HorizonProtocol.Count];
    public ushort[] Water { get; } = new ushort[HorizonProtocol.Count];
    public byte[] Material { get; } = new byte[HorizonProtocol.Count];
    public byte[] Cover { get; } = new byte[HorizonProtocol.Count];
    public int[] Climate { get; } = new int[HorizonProtocol.Count];
    public int[] SurfaceBlock { get; } = new int[HorizonProtocol.Count];
    public int[] WaterBlock { get; } = new int[HorizonProtocol.Count];
    public int[] CanopyBlock { get; } = new int[HorizonProtocol.Count];
    public int[] TrunkBlock { get; } = new int[HorizonProtocol.Count];
    public ushort[] CanopyTop { get; } = new ushort[HorizonProtocol.Count];
    public ushort[] CanopyBottom { get; } = new ushort[HorizonProtocol.Count];
    /// <summary>
    /// The three light arrays start filled with this constant instead of zero, so a new tile
    /// carries that default until written.
    /// </summary>
    public int[] Light { get; } = Enumerable.Repeat( unchecked(( int )0xff000000), HorizonProtocol.Count ).ToArray();
    public int[] WaterLight { get; } = Enumerable.Repeat( unchecked(( int )0xff000000), HorizonProtocol.Count ).ToArray();
    public int[] CanopyLight { get; } = Enumerable.Repeat( unchecked(( int )0xff000000), HorizonProtocol.Count ).ToArray();

    public byte[] Pack()
    {
        using var raw = new MemoryStream();

        // leaveOpen keeps raw usable after the writer is disposed, and disposing flushes
        // everything into it.
        using( var writer = new BinaryWriter( raw, System.Text.Encoding.UTF8, true ) )
        {
            // Format version; Unpack rejects any stream that does not start with 5.
            writer.Write( 5 );

            // Heights are stored as differences from a neighbouring sample, wrapping in 16 bits,
            // which keeps values small for deflate; Unpack reverses this in the same order.
            foreach( var surface in new[] { Ground, Water, CanopyTop, CanopyBottom } )
            {
                for( var i = 0; i < HorizonProtocol.Count; i++ )
                {
                    writer.Write( unchecked(( ushort )( surface[i] - neighbour( surface, i ) )) );
                }
            }

            // BinaryWriter writes byte arrays raw with no length prefix, so Unpack must read
            // exactly Count bytes for each.
            writer.Write( Material );
            writer.Write( Cover );

            foreach( var field in new[] { Climate, SurfaceBlock, WaterBlock, CanopyBlock, TrunkBlock, Light, WaterLight, CanopyLight } )
            {
                foreach( var value in field )
                {
                    writer.Write( value );
                }
            }

            for( var i = 0; i < HorizonProtocol.Count; i++ )
            {
                var layers = Layers[i];

                // The count is written as a single byte, so the limit is checked first; Unpack
                // enforces the same limit.
                if( layers != null && layers.Length > HorizonProtocol.MaxLayers )
                {
                    throw new InvalidDataException( "Too many horizon layers." );
                }

                write( writer, layers );
            }

            for( var i = 0; i < HorizonProtocol.Count; i++ )
            {
                var layers = Vegetation[i];

                if( layers != null && layers.Length > HorizonProtocol.MaxVegetationLayers )
                {
                    throw new InvalidDataException( "Too many vegetation layers." );
                }

                write( writer, layers );
            }
        }

        using var output = new MemoryStream();

        using( var deflate = new System.IO.Compression.DeflateStream( output, System.IO.Compression.CompressionLevel.Optimal, true ) )
        {
            // GetBuffer avoids a copy, but the buffer can be longer than the data, so only
            // raw.Length bytes are passed.
            deflate.Write( raw.GetBuffer(), 0, ( int )raw.Length );
        }

        // The deflate stream is disposed above so its last block reaches output before the bytes
        // are copied out.
        return output.ToArray();
    }

    private static void write( BinaryWriter writer, HorizonLayer[] layers )
    {
        // Null is written as count zero with no layer records after it.
        writer.Write( unchecked(( byte )(layers?.Length ?? 0)) );

        if( layers == null )
        {
            return;
        }

        foreach( var layer in layers )
        {
            writer.Write( layer.Bottom );
            writer.Write( layer.Top );
            writer.Write( layer.Block );
            writer.Write( layer.Light );
        }
    }

    /// <summary>
    /// Predictor for delta coding: the previous sample in the row, or the sample one row above for
    /// a row's first sample, or zero for sample 0. It reads only lower indices, so during decoding
    /// those are already restored; with Samples 4, index 4 uses index 0 and index 5 uses index 4.
    /// </summary>
    private static ushort neighbour( ushort[] values, int i )
    {
        return i % HorizonProtocol.Samples <= 0 ? i < HorizonProtocol.Samples ? ( ushort )0 : values[i - HorizonProtocol.Samples] : values[i - 1];
    }

    public static HorizonTile Unpack( TileKey key, byte[] data, int sizeY )
    {
        if( data.Length < 1 || data.Length > HorizonProtocol.MaxPayload )
        {
            throw new InvalidDataException( "Invalid horizon tile size." );
        }

        using var raw = new MemoryStream();

        using( var deflate = new System.IO.Compression.DeflateStream( new MemoryStream( data ), System.IO.Compression.CompressionMode.Decompress ) )
        {
            var chunk = new byte[16 * 1024];
            int read;

            // Inflates in 16 KiB chunks and fails once the running total would pass maxRawBytes.
            while( ( read = deflate.Read( chunk ) ) > 0 )
            {
                if( raw.Length + read > maxRawBytes )
                {
                    throw new InvalidDataException( "Horizon tile expands too far." );
                }

                raw.Write( chunk, 0, read );
            }
        }

        raw.Position = 0;
        using var reader = new BinaryReader( raw );

        if( reader.ReadInt32() != 5 )
        {
            throw new InvalidDataException( "Unknown horizon tile version." );
        }

        var value = new HorizonTile( key );

        foreach( var surface in new[] { value.Ground, value.Water, value.CanopyTop, value.CanopyBottom } )
        {
            for( var i = 0; i < HorizonProtocol.Count; i++ )
            {
                // Adding the delta to the already decoded neighbour restores the value: stored
                // deltas 100 and 3 for a row's first two samples decode to 100 and 103.
                surface[i] = unchecked(( ushort )( reader.ReadUInt16() + neighbour( surface, i ) ));
            }
        }

        // Filled straight from the stream to match the unprefixed bytes Pack wrote.
        raw.ReadExactly( value.Material );
        raw.ReadExactly( value.Cover );

        foreach( var field in new[] { value.Climate, value.SurfaceBlock, value.WaterBlock, value.CanopyBlock, value.TrunkBlock, value.Light, value.WaterLight, value.CanopyLight } )
        {
            for( var i = 0; i < HorizonProtocol.Count; i++ )
            {
                field[i] = reader.ReadInt32();
            }
        }

        for( var i = 0; i < HorizonProtocol.Count; i++ )
        {
            // Ground may not exceed sizeY, water may reach eight times sizeY, and material is
            // limited to 0 to 7.
            if( value.Ground[i] > sizeY || value.Water[i] > sizeY * 8 || value.Material[i] > 7 )
            {
                throw new InvalidDataException( "Invalid horizon sample." );
            }

            // Block ids here may be zero but must stay below 2^20, and the canopy may not start
            // above its own top.
            if( value.SurfaceBlock[i] < 0 || value.SurfaceBlock[i] >= ( 1 << 20 )
                || value.WaterBlock[i] < 0 || value.WaterBlock[i] >= ( 1 << 20 )
                || value.CanopyBlock[i] < 0 || value.CanopyBlock[i] >= ( 1 << 20 )
                || value.TrunkBlock[i] < 0 || value.TrunkBlock[i] >= ( 1 << 20 )
                || value.CanopyTop[i] > sizeY || value.CanopyBottom[i] > value.CanopyTop[i] )
            {
                throw new InvalidDataException( "Invalid horizon surface." );
            }
        }

        for( var i = 0; i < HorizonProtocol.Count; i++ )
        {
            var count = reader.ReadByte();

            if( count > HorizonProtocol.MaxLayers )
            {
                throw new InvalidDataException( "Too many horizon layers." );
            }

            // A zero count leaves the entry null.
            if( count == 0 )
            {
                continue;
            }

            var layers = new HorizonLayer[count];
            // Layers are read top to bottom, and each Top may not exceed the Bottom of the layer
            // before, starting from sizeY; with sizeY 256, spans 200–240 then 120–200 pass, but
            // 120–210 as the second fails.
            var above = sizeY;

            for( var j = 0; j < count; j++ )
            {
                var layer = new HorizonLayer( reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadInt32(), reader.ReadInt32() );

                if( layer.Bottom >= layer.Top || layer.Top > above || layer.Block < 1 || layer.Block >= ( 1 << 20 ) )
                {
                    throw new InvalidDataException( "Invalid horizon layer." );
                }

                above = layer.Bottom;
                layers[j] = layer;
            }

            value.Layers[i] = layers;
        }

        for( var i = 0; i < HorizonProtocol.Count; i++ )
        {
            var count = reader.ReadByte();

            if( count > HorizonProtocol.MaxVegetationLayers )
            {
                throw new InvalidDataException( "Too many vegetation layers." );
            }

            if( count == 0 )
            {
                continue;
            }

            var layers = new HorizonLayer[count];
            var above = sizeY;

            for( var j = 0; j < count; j++ )
            {
                var layer = new HorizonLayer( reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadInt32(), reader.ReadInt32() );

                // Vegetation layers follow the same rules and may not start below the ground
                // height of their sample.
                if( layer.Bottom < value.Ground[i] || layer.Bottom >= layer.Top || layer.Top > above || layer.Block < 1 || layer.Block >= ( 1 << 20 ) )
                {
                    throw new InvalidDataException( "Invalid vegetation layer." );
                }

                above = layer.Bottom;
                layers[j] = layer;
            }

            value.Vegetation[i] = layers;
        }

        // Every byte must be consumed, so extra data after the last vegetation list is rejected.
        return raw.Position != raw.Length ? throw new InvalidDataException( "Trailing horizon data." ) : value;
    }
}

public enum HorizonVisibility
{
    Outside,
    Partial,
    Inside,
}

public enum HorizonDebugView
{
    Off,
    Queue,
    Tiles,
}
