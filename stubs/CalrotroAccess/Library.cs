// Part of the stand-in for the access service the launcher talks to: its data (products, art,
// agreement, release content) and the releases, chunk maps and stores built from it at start.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZstdSharp;

namespace CalrotroAccess;

sealed record CatalogueData(string[] Tiers, string[] Platforms, Dictionary<string, string> Personas,
  string SignInPersona, AgreementData Agreement, ProductData[] Products);
sealed record AgreementData(string Id, string Scope, string File);
sealed record ProductData(string Id, string Name, string Summary, string Description, string InstallFolder,
  string? RequiredTier, string Icon, string Cover, string Background, string Series, bool ChunkMap,
  PayloadData? Payload, Dictionary<string, string> Launch, VersionData[] Versions);
sealed record PayloadData(string Path, int Size, int Seed);
sealed record VersionData(string Version, string Notes, string? Label, int[] Changes);
sealed record FileEntry(string Path, byte[] Data, string Sha256, bool Executable);

sealed class Release(string id, ProductData product, VersionData version, string platform, bool current, List<FileEntry> files)
{
  public string Id => id;
  public ProductData Product => product;
  public VersionData Version => version;
  public string Platform => platform;
  public bool Current => current;
  public List<FileEntry> Files => files;
  public long Bytes => files.Sum(f => (long)f.Data.Length);
  public string Launch => product.Launch[platform];
  public string Manifest = "";
  /// <summary>What a grant for this release may fetch: blob hashes and store keys.</summary>
  public readonly HashSet<string> Blobs = [], Stores = [];
}

/// <summary>Everything the service serves that does not change while it runs.</summary>
sealed class Library
{
  public const int ChunkSize = 1 << 20, PackLimit = 2 << 20;
  public readonly CatalogueData Data;
  public readonly string AgreementText;
  public readonly Dictionary<string, byte[]> Media = [];       // sha256 -> png
  public readonly Dictionary<string, string> MediaHash = [];   // file name -> sha256
  public readonly List<Release> Releases = [];
  public readonly Dictionary<string, byte[]> Blobs = [];       // sha256 -> bytes
  public readonly Dictionary<string, byte[]> Stores = [];      // "packs/<sha256>" -> bytes

  public Library(string root)
  {
    var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    Data = JsonSerializer.Deserialize<CatalogueData>(File.ReadAllBytes(Path.Combine(root, "catalogue.json")), options)
      ?? throw new InvalidDataException("catalogue.json is empty.");
    AgreementText = File.ReadAllText(Path.Combine(root, Data.Agreement.File));
    foreach (var file in Directory.GetFiles(Path.Combine(root, "media")))
    {
      var bytes = File.ReadAllBytes(file);
      Media[MediaHash[Path.GetFileName(file)] = Hex(SHA256.HashData(bytes))] = bytes;
    }
    foreach (var product in Data.Products)
      foreach (var (version, index) in product.Versions.Select((v, i) => (v, i)))
      {
        var payload = product.Payload is { } p ? Payload(p, product.Versions.Take(index + 1).ToArray()) : null;
        foreach (var platform in Data.Platforms)
        {
          // Later layers replace earlier files of the same path: common, then platform, then version.
          var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
          foreach (var layer in new[] { "common", platform, version.Version })
          {
            var folder = Path.Combine(root, "releases", product.Id, layer);
            if (!Directory.Exists(folder)) continue;
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
              files[Path.GetRelativePath(folder, file).Replace('\\', '/')] = File.ReadAllBytes(file);
          }
          if (payload is not null) files[product.Payload!.Path] = payload;
          if (!files.ContainsKey(product.Launch[platform]))
            throw new InvalidDataException($"{product.Id} {version.Version} {platform} has no {product.Launch[platform]}.");
          Releases.Add(new Release($"{product.Id}-{version.Version}-{platform}", product, version, platform,
            index == product.Versions.Length - 1,
            files.Select(f => new FileEntry(f.Key, f.Value, Hex(SHA256.HashData(f.Value)), f.Key == product.Launch[platform])).ToList()));
        }
      }
    BuildChunkMaps();
    foreach (var release in Releases)
    {
      if (!release.Product.ChunkMap)
        foreach (var file in release.Files) { Blobs[file.Sha256] = file.Data; release.Blobs.Add(file.Sha256); }
    }
  }

  public static string Hex(byte[] data) => Convert.ToHexStringLower(data);

  /// <summary>A seeded payload of 1 MiB regions, even ones text-like (they compress) and odd ones
  /// random bytes (they do not). A region listed in a version's changes is made anew from then on.</summary>
  static byte[] Payload(PayloadData payload, VersionData[] history)
  {
    string[] words = ["amber", "salt", "ledger", "river", "archive", "square", "copy", "price", "town", "spring", "autumn", "hand"];
    var data = new byte[payload.Size];
    for (var region = 0; region * ChunkSize < data.Length; region++)
    {
      var generation = Array.FindLastIndex(history, v => v.Changes.Contains(region));
      var random = new Random(payload.Seed * 7919 + region * 131 + Math.Max(generation, 0) * 65537);
      var span = data.AsSpan(region * ChunkSize, Math.Min(ChunkSize, data.Length - region * ChunkSize));
      if (region % 2 == 1) { random.NextBytes(span); continue; }
      var text = new StringBuilder();
      while (text.Length < span.Length)
        text.Append(words[random.Next(words.Length)]).Append(random.Next(9) == 0 ? ".\n" : " ").Append(random.Next(100));
      Encoding.ASCII.GetBytes(text.ToString(0, span.Length), span);
    }
    return data;
  }

  /// <summary>Cuts the files of chunk-mapped releases into chunks, stores each distinct chunk once
  /// (zstd when that shrinks it) in packs of at most PackLimit, a new pack per version so an update
  /// needs only its own, and writes each release's HCM1 map as a blob.</summary>
  void BuildChunkMaps()
  {
    var placed = new Dictionary<string, (int Pack, long Offset, int Stored, bool Compressed)>();
    var packs = new List<MemoryStream>();
    var layouts = new List<(Release Release, List<(FileEntry File, List<(byte[] Hash, int Length, string Key)> Chunks)> Files)>();
    using var compressor = new Compressor(9);
    string? lastVersion = null;
    foreach (var release in Releases.Where(r => r.Product.ChunkMap))
    {
      var versionKey = release.Product.Id + "/" + release.Version.Version;
      if (versionKey != lastVersion && (packs.Count == 0 || packs[^1].Length > 0)) packs.Add(new MemoryStream());
      lastVersion = versionKey;
      var files = new List<(FileEntry, List<(byte[], int, string)>)>();
      foreach (var file in release.Files)
      {
        var chunks = new List<(byte[], int, string)>();
        for (var at = 0; at < file.Data.Length; at += ChunkSize)
        {
          var raw = file.Data.AsSpan(at, Math.Min(ChunkSize, file.Data.Length - at));
          var hash = SHA256.HashData(raw);
          var key = Hex(hash);
          if (!placed.ContainsKey(key))
          {
            var packed = compressor.Wrap(raw).ToArray();
            var compressed = packed.Length < raw.Length;
            var stored = compressed ? packed : raw.ToArray();
            if (packs[^1].Length > 0 && packs[^1].Length + stored.Length > PackLimit) packs.Add(new MemoryStream());
            placed[key] = (packs.Count - 1, packs[^1].Length, stored.Length, compressed);
            packs[^1].Write(stored);
          }
          chunks.Add((hash, raw.Length, key));
        }
        files.Add((file, chunks));
      }
      layouts.Add((release, files));
    }
    var keys = packs.Select(p => "packs/" + Hex(SHA256.HashData(p.ToArray()))).ToList();
    for (var i = 0; i < packs.Count; i++) Stores[keys[i]] = packs[i].ToArray();
    foreach (var (release, files) in layouts)
    {
      var used = files.SelectMany(f => f.Chunks).Select(c => placed[c.Key].Pack).Distinct().ToList();
      using var map = new MemoryStream();
      using (var w = new BinaryWriter(map, Encoding.UTF8, leaveOpen: true))
      {
        void Text(string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((ushort)b.Length); w.Write(b); }
        w.Write("HCM1"u8);
        w.Write((uint)used.Count);
        foreach (var pack in used) { Text(keys[pack]); release.Stores.Add(keys[pack]); }
        w.Write((uint)files.Count);
        foreach (var (file, chunks) in files)
        {
          Text(file.Path);
          w.Write((long)file.Data.Length);
          w.Write(Convert.FromHexString(file.Sha256));
          w.Write((uint)chunks.Count);
          foreach (var (hash, length, key) in chunks)
          {
            var place = placed[key];
            w.Write(hash); w.Write(length); w.Write(used.IndexOf(place.Pack)); w.Write(place.Offset);
            w.Write(place.Stored); w.Write((byte)(place.Compressed ? 1 : 0));
          }
        }
      }
      var bytes = map.ToArray();
      var sha = Hex(SHA256.HashData(bytes));
      Blobs[sha] = bytes;
      release.Blobs.Add(sha);
      release.Manifest = ManifestText(release, sha, bytes.Length);
    }
    foreach (var release in Releases.Where(r => !r.Product.ChunkMap)) release.Manifest = ManifestText(release, null, 0);
  }

  static string ManifestText(Release r, string? map, long mapSize) => JsonSerializer.Serialize(new
  {
    product = r.Product.Id, release = r.Id, series = r.Product.Series, version = r.Version.Version, kind = "full",
    platform = r.Platform, launch = r.Launch,
    files = r.Files.Select(f => new { path = f.Path, size = f.Data.Length, sha256 = f.Sha256, executable = f.Executable }),
    chunk_map_sha256 = map, chunk_map_size = mapSize,
  });
}
