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
}
