/*
 * Declares the data a download uses: the address, expected size and SHA-256, optional
 * authorization, received/total progress counts, and an out-of-space error carrying the needed
 * bytes.
 */
using System.Buffers;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace ObmeLio.Core;

public sealed record DownloadSpec(Uri Url, long Bytes, string Sha256, AuthenticationHeaderValue? Authorization = null);

public readonly record struct DownloadProgress(long Received, long Total);

public sealed class InsufficientSpaceException(long needed) : IOException("Insufficient disk space.")
{
    public long Needed { get; } = needed;
}
