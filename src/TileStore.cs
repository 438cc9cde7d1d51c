/*
 * Keeps packed tile payloads as files named by TileKey.FileName in one directory and bounds that
 * directory's total size. Write goes through a temporary file under a lock and adds the length to
 * a running counter. After every 8 MiB written, it deletes the oldest .bin files by last write
 * time until the total is at most maxBytes. Read and Remove turn I/O and permission errors into a
 * null result or no action.
 */
using System.Security.Cryptography;
using System.Text;

namespace BravaNix.Horizons;

public sealed class TileStore( string directory, long maxBytes )
{
    private string directory = directory;
    private long maxBytes = maxBytes;
    private readonly object gate = new();
    private long written;

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, 64 characters for any input.
    /// </summary>
    public static string Fingerprint( string value )
    {
        return Convert.ToHexString( SHA256.HashData( Encoding.UTF8.GetBytes( value ) ) ).ToLowerInvariant();
    }

    public bool Contains( TileKey key )
    {
        return File.Exists( Path.Combine( directory, key.FileName ) );
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or outside the size range MaxPayload
    /// allows; an out-of-range file is also deleted.
    /// </summary>
    public byte[] Read( TileKey key )
    {
        var path = Path.Combine( directory, key.FileName );

        try
        {
            var file = new FileInfo( path );

            if( !file.Exists )
            {
                return null;
            }

            if( file.Length < 1 || file.Length > HorizonProtocol.MaxPayload )
            {
                File.Delete( path );
                return null;
            }

            return File.ReadAllBytes( path );
        }
        catch( IOException )
        {
            return null;
        }
        catch( UnauthorizedAccessException )
        {
            return null;
        }
    }

    public void Remove( TileKey key )
    {
        try
        {
            File.Delete( Path.Combine( directory, key.FileName ) );
        }
        catch( IOException )
        {
        }
        catch( UnauthorizedAccessException )
        {
        }
    }

    public void Write( TileKey key, byte[] data )
    {
        // The lock serializes writes and trimming within this instance; Contains, Read and Remove
        // do not take it.
        lock( gate )
        {
            Directory.CreateDirectory( directory );
            var path = Path.Combine( directory, key.FileName );
            var temporary = path + ".tmp";

            try
            {
                // Writing under a temporary name and then replacing the target means the .bin name
                // is never written in place.
                File.WriteAllBytes( temporary, data );
                File.Move( temporary, path, true );
                written += data.Length;

                // The counter resets before trimming, so with 3 MiB writes the third (9 MiB)
                // triggers a trim and counting restarts at zero.
                if( written >= 8 * 1024 * 1024 )
                {
                    written = 0;
                    trim();
                }
            }
            finally
            {
                // If writing or moving failed, the leftover temporary file is removed and the
                // exception still propagates.
                if( File.Exists( temporary ) )
                {
                    File.Delete( temporary );
                }
            }
        }
    }

    private void trim()
    {
        // Deletes the oldest files first until the summed length of the remaining .bin files is at
        // most maxBytes.
        var files = new DirectoryInfo( directory ).GetFiles( "*.bin" ).OrderBy( f => f.LastWriteTimeUtc ).ToArray();
        var size = files.Sum( f => f.Length );

        foreach( var file in files )
        {
            if( size <= maxBytes )
            {
                break;
            }

            size -= file.Length;
            file.Delete();
        }
    }
}
