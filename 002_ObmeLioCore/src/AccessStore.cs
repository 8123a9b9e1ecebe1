namespace ObmeLio.Core;

// The membership pass the service returns, kept in one file that only its owner may read. It is
// written atomically: a side file fully written, then moved over the old one.
public static class AccessStore
{
    private const UnixFileMode OwnerFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private const UnixFileMode OwnerFolder = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calrotro", "membership.pass");

    public static void Write(string path, string pass)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var temporary = path + ".tmp";
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(directory);
        else
        {
            Directory.CreateDirectory(directory, OwnerFolder);
            File.SetUnixFileMode(directory, OwnerFolder);
        }
        if (File.Exists(temporary)) File.Delete(temporary);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = OwnerFile;
        using (var destination = new FileStream(temporary, options))
            destination.Write(System.Text.Encoding.UTF8.GetBytes(pass));
        File.Move(temporary, path, overwrite: true);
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
