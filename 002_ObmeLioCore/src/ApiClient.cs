/*
 * Declares immutable positional records, compared by value, for release offers, signed grants,
 * manifests with their file entries, and installed releases.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ZstdSharp;

namespace ObmeLio.Core;

/// <summary>
/// Current defaults to true and Label to null, so callers may leave out both trailing arguments.
/// </summary>
public sealed record ReleaseOffer(
    string Channel,
    string Platform,
    string Series,
    string ReleaseId,
    string Version,
    string Kind,
    long Bytes,
    string Notes,
    bool Current = true,
    string? Label = null);
/// <summary>
/// The manifest is kept as raw text next to its Signature rather than as a parsed ReleaseManifest.
/// </summary>
public sealed record ReleaseGrant(string ManifestText, string Signature, string Token, long ExpiresAt);
public sealed record ManifestFile(string Path, long Size, string Sha256, bool Executable);

/// <summary>
/// ChunkMapSha256 defaults to null and ChunkMapSize to 0 when no chunk map is given.
/// </summary>
public sealed record ReleaseManifest(
    string Product,
    string Release,
    string Series,
    string Version,
    string Kind,
    string Platform,
    string Launch,
    IReadOnlyList<ManifestFile> Files,
    string? ChunkMapSha256 = null,
    long ChunkMapSize = 0);

/// <summary>
/// Holds a subset of ReleaseManifest's fields: its release, version, series, launch and file list.
/// </summary>
public sealed record InstalledRelease(
    string Release,
    string Version,
    string Series,
    string Launch,
    IReadOnlyList<ManifestFile> Files);
