using System.Buffers;
using System.Buffers.Binary;

namespace ObmeLio.Core;

/// <summary>Where a chunk's stored form lives inside a store.</summary>
public readonly record struct ChunkPlace(int Store, long Offset, int StoredLength, bool Compressed);

public readonly record struct MapChunk(ChunkHash Hash, int Length, ChunkPlace Place);

public sealed record MapFile(string Path, long Size, string Sha256, IReadOnlyList<MapChunk> Chunks);

/// <summary>A chunk map: stores plus file manifests.</summary>
public sealed class ChunkMap
{
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes.
    /// </summary>
    public const int MaxChunk = 4 * 1024 * 1024;

    private static readonly byte[] Magic = "HCM1"u8.ToArray();

    public ChunkMap(IReadOnlyList<string> stores, IReadOnlyList<MapFile> files)
    {
        Stores = stores;
        Files = files;
    }

    public IReadOnlyList<string> Stores { get; }
    public IReadOnlyList<MapFile> Files { get; }

    /// <summary>
    /// Only lowercase hex passes, so a key with uppercase digits or any other prefix is rejected.
    /// </summary>
    public static bool ValidStore(string key) =>
        key.Length == 70 &&   // prefix + 64 hex
        (key.StartsWith("packs/") || key.StartsWith("blobs/")) &&
        key.AsSpan(6).IndexOfAnyExcept("0123456789abcdef") < 0;

    /// <summary>
    /// Reads an "HCM1" map, little-endian: the magic; a u32 store count, each store a u16 byte
    /// count and its UTF-8 key; a u32 file count, each file a u16 byte count and its UTF-8 path, an
    /// i64 size, its 32-byte SHA-256 and a u32 chunk count, each chunk its 32-byte hash, i32 length,
    /// i32 store, i64 offset, i32 stored length and a flag byte (1 = zstd). Anything that does not
    /// hold together is InvalidDataException.
    /// </summary>
    public static ChunkMap Read(ReadOnlySpan<byte> data)
    {
        var at = 0;
        ReadOnlySpan<byte> Take(ReadOnlySpan<byte> all, int count)
        {
            if (count < 0 || all.Length - at < count) throw new InvalidDataException("Chunk map is truncated.");
            at += count;
            return all.Slice(at - count, count);
        }
        if (!Take(data, 4).SequenceEqual(Magic)) throw new InvalidDataException("Not a chunk map.");
        var stores = new string[BinaryPrimitives.ReadUInt32LittleEndian(Take(data, 4)) is var storeCount && storeCount <= 4096 ? storeCount : throw new InvalidDataException("Too many stores.")];
        for (var i = 0; i < stores.Length; i++)
        {
            stores[i] = System.Text.Encoding.UTF8.GetString(Take(data, BinaryPrimitives.ReadUInt16LittleEndian(Take(data, 2))));
            if (!ValidStore(stores[i])) throw new InvalidDataException("Invalid store key.");
        }
        var fileCount = BinaryPrimitives.ReadUInt32LittleEndian(Take(data, 4));
        var files = new List<MapFile>();
        for (var f = 0u; f < fileCount; f++)
        {
            var path = System.Text.Encoding.UTF8.GetString(Take(data, BinaryPrimitives.ReadUInt16LittleEndian(Take(data, 2))));
            var size = BinaryPrimitives.ReadInt64LittleEndian(Take(data, 8));
            var sha256 = Convert.ToHexStringLower(Take(data, 32));
            var chunkCount = BinaryPrimitives.ReadUInt32LittleEndian(Take(data, 4));
            // Each chunk takes 53 bytes, so a count the rest of the map cannot hold is refused before
            // anything is allocated for it.
            if (chunkCount > (data.Length - at) / 53) throw new InvalidDataException("Chunk map is truncated.");
            var chunks = new MapChunk[chunkCount];
            long total = 0;
            for (var c = 0; c < chunks.Length; c++)
            {
                var hash = ChunkHash.Read(Take(data, 32));
                var length = BinaryPrimitives.ReadInt32LittleEndian(Take(data, 4));
                var store = BinaryPrimitives.ReadInt32LittleEndian(Take(data, 4));
                var offset = BinaryPrimitives.ReadInt64LittleEndian(Take(data, 8));
                var stored = BinaryPrimitives.ReadInt32LittleEndian(Take(data, 4));
                var compressed = Take(data, 1)[0] switch { 0 => false, 1 => true, _ => throw new InvalidDataException("Invalid chunk flags.") };
                // A raw chunk is stored as it is; a compressed one may grow by at most 1 KiB.
                if (length is < 1 or > MaxChunk || store < 0 || store >= stores.Length || offset < 0
                    || (compressed ? stored is < 1 or > MaxChunk + 1024 : stored != length))
                    throw new InvalidDataException("Invalid chunk.");
                chunks[c] = new MapChunk(hash, length, new ChunkPlace(store, offset, stored, compressed));
                total += length;
            }
            if (size < 0 || total != size) throw new InvalidDataException("Chunks do not add up to the file.");
            files.Add(new MapFile(path, size, sha256, chunks));
        }
        if (at != data.Length) throw new InvalidDataException("Trailing bytes after the chunk map.");
        return new ChunkMap(stores, files);
    }
}
