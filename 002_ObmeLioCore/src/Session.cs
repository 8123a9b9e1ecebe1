/*
 * Stores one API session, a token and its expiry, behind ISessionStore in three ways: in memory
 * only, as an owner-only JSON file on POSIX, or as a DPAPI-protected JSON file on Windows. Both
 * file stores write the same shape, an object with "token" and "expires_at", and treat files over
 * 8192 bytes as absent. When loading a file throws for any reason, the file store deletes it and
 * returns null, so a broken session file just means no session.
 */
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

namespace ObmeLio.Core;

// One API session: its token and the time it expires.
public sealed record StoredSession(string Token, long ExpiresAt);

// Keeps the session in memory only; nothing is written to disk.
public sealed class MemorySessionStore : ISessionStore
{
    /// <summary>
    /// Lives only as long as this instance; Load returns null until Save is called.
    /// </summary>
    private StoredSession? _session;
    public StoredSession? Load() => _session;
    public void Save(StoredSession session) => _session = session;
    public void Clear() => _session = null;
}

// Owner-only file permissions on every POSIX platform; the file is readable and writable by its
// owner and nobody else.
[UnsupportedOSPlatform("windows")]
public sealed class OwnerOnlySessionStore(string path) : ISessionStore
{
    private const UnixFileMode OwnerFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private const UnixFileMode OwnerFolder = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    public StoredSession? Load()
    {
        try
        {
            // A missing or oversized file counts as no session and is left in place.
            if (!File.Exists(path) || new FileInfo(path).Length > 8192) return null;
            // Any bit beyond owner read and write, for example group read as in mode 0640, makes
            // the file unacceptable: it is deleted and null returned.
            if ((File.GetUnixFileMode(path) & ~OwnerFile) != 0) { Clear(); return null; }
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var token = document.RootElement.GetProperty("token").GetString();
            var expires = document.RootElement.GetProperty("expires_at").GetInt64();
            // A JSON null token gives no session; a missing property or wrong type throws and
            // reaches the catch, which deletes the file.
            return token is null ? null : new StoredSession(token, expires);
        }
        catch { Clear(); return null; }
    }

    public void Save(StoredSession session) =>
        WriteOwnerOnly(path, JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["token"] = session.Token,
            ["expires_at"] = session.ExpiresAt
        }));

    internal static void WriteOwnerOnly(string path, byte[] data)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory, OwnerFolder);
        // CreateDirectory applies the mode only when it creates the folder, so an existing folder
        // is narrowed here.
        File.SetUnixFileMode(directory, OwnerFolder);
        var temporary = path + ".tmp";
        // CreateNew fails on an existing file, so a leftover temporary from an interrupted write
        // is removed first.
        if (File.Exists(temporary)) File.Delete(temporary);
        // The owner-only mode is set as the file is created, before any data is written, and the
        // later Move replaces the target by rename.
        using (var destination = new FileStream(temporary, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            UnixCreateMode = OwnerFile
        }))
            destination.Write(data);
        File.Move(temporary, path, overwrite: true);
    }

    public void Clear()
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
    }
}

// Session storage protected with Windows DPAPI.
[SupportedOSPlatform("windows")]
public sealed class DpapiSessionStore(string path) : ISessionStore
{
    // Additional entropy that ties the ciphertext to this application; it is
    // not a secret.
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("ObmeLio.Session.v1");

    public StoredSession? Load()
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 8192) return null;
            // The entropy must match the bytes used at Save; a failed unprotect is handled like
            // unreadable JSON.
            using var document = JsonDocument.Parse(Dpapi.Unprotect(File.ReadAllBytes(path), Entropy));
            var token = document.RootElement.GetProperty("token").GetString();
            var expires = document.RootElement.GetProperty("expires_at").GetInt64();
            return token is null ? null : new StoredSession(token, expires);
        }
        catch { Clear(); return null; }
    }

    public void Save(StoredSession session)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["token"] = session.Token,
            ["expires_at"] = session.ExpiresAt
        });
        Dpapi.WriteProtected(path, plaintext, Entropy);
    }

    public void Clear()
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
