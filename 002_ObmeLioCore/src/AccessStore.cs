namespace ObmeLio.Core;

// The membership pass the service returns, kept in one file that only its owner may read, written
// atomically as OwnerOnlySessionStore writes its session.
public static class AccessStore
{
    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calrotro", "membership.pass");

    public static void Write(string path, string pass)
    {
        var data = System.Text.Encoding.UTF8.GetBytes(pass);
        if (!OperatingSystem.IsWindows()) { OwnerOnlySessionStore.WriteOwnerOnly(path, data); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path + ".tmp", data);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>UTC time of the last write, null without a pass.</summary>
    public static DateTime? WrittenAt(string path) =>
        File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;

    public static void Clear(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
    }
}
