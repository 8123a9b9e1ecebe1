/*
 * Holds a SHA-256 digest as four little-endian 64-bit words, making it a comparable value type; Of
 * hashes raw data, while Read and Write convert to and from the same 32-byte layout.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ObmeLio.Core;

public readonly record struct ChunkHash(ulong A, ulong B, ulong C, ulong D)
{
    public static ChunkHash Of(ReadOnlySpan<byte> data)
    {
        Span<byte> full = stackalloc byte[32];
        SHA256.HashData(data, full);
        return Read(full);
    }

    /// <summary>
    /// Needs at least 32 bytes, or slicing throws.
    /// </summary>
    public static ChunkHash Read(ReadOnlySpan<byte> b) => new(
        BinaryPrimitives.ReadUInt64LittleEndian(b),
        BinaryPrimitives.ReadUInt64LittleEndian(b[8..]),
        BinaryPrimitives.ReadUInt64LittleEndian(b[16..]),
        BinaryPrimitives.ReadUInt64LittleEndian(b[24..]));

    /// <summary>
    /// Writes in the order Read uses, so the bytes round-trip.
    /// </summary>
    public void Write(Span<byte> b)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(b, A);
        BinaryPrimitives.WriteUInt64LittleEndian(b[8..], B);
        BinaryPrimitives.WriteUInt64LittleEndian(b[16..], C);
        BinaryPrimitives.WriteUInt64LittleEndian(b[24..], D);
    }
}
