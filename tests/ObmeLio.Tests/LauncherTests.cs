/*
 * Runs the launcher end to end, mostly inside the test process and once as a separate host process
 * for the update hand-off. Run captures console output around a headless HostSession. Isolate
 * points the launcher's data and install folders into a Served scratch folder through process-wide
 * environment variables. Several facts chain Run calls against one Served instance, so later runs
 * see what earlier runs left behind.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;

namespace ObmeLio.Tests;

/// <summary>The launcher run as the host runs it: Main as the current scene on the Godot stand-in.</summary>
public class LauncherTests
{
    /// <summary>Runs the launcher to its end with the program's own arguments; its exit code and what it printed.</summary>
    internal static (int? Exit, string Output) Run(params string[] args)
    {
        // Console.Out is replaced for the whole process, so any other writer during the run also
        // lands in this capture; the previous writer is kept and restored in finally.
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            using var session = HostSession.Start(["--headless", "--", .. args]);
            // The condition never holds, so the run ends only when the launcher stops by itself or
            // when the 60-second limit is reached.
            session.RunUntil(() => false, TimeSpan.FromSeconds(60));
            // Both values are read before the session is disposed, so output written while it
            // shuts down is not included; ExitCode is nullable and is passed on as it is.
            return (session.ExitCode, output.ToString());
        }
        finally { Console.SetOut(console); }
    }

    /// <summary>Keeps the launcher's user data and installs in the scratch folder of this service run.</summary>
    internal static void Isolate(Served served)
    {
        // Set for the whole process and never reset, so each later Run uses these folders until
        // another Isolate call replaces them.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(served.Folder, "user"));
        Environment.SetEnvironmentVariable("CALROTRO_INSTALL_ROOT", Path.Combine(served.Folder, "products"));
    }

    [Fact]
    public async Task OnlineAgreementAndInstallSwitches()
    {
        await using var served = await Served.StartAsync();
        Isolate(served);
        // Each Run starts a fresh launcher, so state carries from one step to the next only
        // through the isolated folders or the service.
        var service = "--service=" + served.Base;
        var (exit, output) = Run(service, "--smoke-online");
        Assert.Contains("OBMELIO_ONLINE_OK culture,sample-pack", output);
        Assert.Equal(0, exit);
        (exit, output) = Run(service, "--smoke-install");
        Assert.Contains("OBMELIO_INSTALL_FAILED", output);   // the agreement comes first
        (exit, output) = Run(service, "--smoke-agreement", "--signed-in");
        Assert.Contains("OBMELIO_AGREEMENT_OK", output);
        Assert.Equal(0, exit);
        (exit, output) = Run(service, "--smoke-install");
        Assert.Contains("OBMELIO_INSTALL_OK Install culture 1.1.0", output);
        Assert.Equal(0, exit);
        Assert.True(File.Exists(Path.Combine(served.Folder, "products", "culture", "1", "culture.sh")));
    }

    [Fact]
    public async Task SelfUpdateSwitches()
    {
        var shipped = Directory.CreateTempSubdirectory("obmelio-ship-").FullName;
        File.WriteAllText(Path.Combine(shipped, "launcher.txt"), "2.0.0");
        await using var served = await Served.StartAsync(shipped, "2.0.0");
        Isolate(served);
        // The running launcher claims 1.0.0, which is older than the 2.0.0 on offer, so the next
        // three runs find an update.
        Environment.SetEnvironmentVariable("CALROTRO_TEST_LAUNCHER_VERSION", "1.0.0");
        try
        {
            var service = "--service=" + served.Base;
            // Each smoke run gets its own new folder under the scratch folder, so no run sees
            // files that another run left.
            string Folder(string name) => Directory.CreateDirectory(Path.Combine(served.Folder, name)).FullName;
            var applied = Folder("applied");
            var (exit, output) = Run(service, "--smoke-self-update=" + applied);
            Assert.Contains("OBMELIO_SELF_UPDATE_OK 2.0.0", output);
            Assert.Equal("2.0.0", File.ReadAllText(Path.Combine(applied, "launcher.txt")));
            Assert.Equal(0, exit);
            (exit, output) = Run(service, "--smoke-update-gate=" + Folder("gate"));
            Assert.Contains("OBMELIO_UPDATE_GATE_OK", output);
            Assert.Equal(0, exit);
            (exit, output) = Run(service, "--smoke-check-for-update=" + Folder("check"));
            Assert.Contains("OBMELIO_CHECK_UPDATE_OK", output);
            Assert.Equal(0, exit);
            // With the running version equal to the offer, the check must report that there is no
            // update.
            Environment.SetEnvironmentVariable("CALROTRO_TEST_LAUNCHER_VERSION", "2.0.0");
            (exit, output) = Run(service, "--smoke-check-for-update=" + Folder("current"));
            Assert.Contains("OBMELIO_CHECK_UPDATE_NONE", output);
        }
        finally
        {
            // Cleared in finally so that a failed assertion does not leave the test version set
            // for later tests.
            Environment.SetEnvironmentVariable("CALROTRO_TEST_LAUNCHER_VERSION", null);
            Directory.Delete(shipped, recursive: true);
        }
    }

    /// <summary>A copy of this build of the host: the program the update hand-off starts and replaces.</summary>
    static string HostCopy(string folder)
    {
        // Copies the host's managed files and the native libraries for the current runtime
        // identifier out of the test build output; File.Copy throws if any listed file is missing.
        var build = AppContext.BaseDirectory;
        var native = Path.Combine("runtimes", RuntimeInformation.RuntimeIdentifier, "native");
        Directory.CreateDirectory(Path.Combine(folder, native));
        foreach (var name in new[] { "GodotHost", "GodotHost.dll", "GodotHost.deps.json", "GodotHost.runtimeconfig.json",
                     "Godot.dll", "ObmeLio.dll", "ObmeLio.Core.dll", "SkiaSharp.dll", "ZstdSharp.dll" })
            File.Copy(Path.Combine(build, name), Path.Combine(folder, name));
        foreach (var file in Directory.EnumerateFiles(Path.Combine(build, native)))
            File.Copy(file, Path.Combine(folder, native, Path.GetFileName(file)));
        return folder;
    }

    [Fact]
    public async Task ClosingAfterAStagedUpdateHandsOffToTheStagedCopy()
    {
        var scratch = Directory.CreateTempSubdirectory("obmelio-handoff-").FullName;
        // Both folders hold runnable copies of the host, but only the shipped one gets
        // version.txt, so that file appearing in the install shows that the hand-off replaced it.
        var install = HostCopy(Path.Combine(scratch, "install"));
        var shipped = HostCopy(Path.Combine(scratch, "shipped"));
        File.WriteAllText(Path.Combine(shipped, "version.txt"), "2.0.0");
        await using var served = await Served.StartAsync(shipped, "2.0.0");
        var start = new ProcessStartInfo(Path.Combine(install, "GodotHost"))
        {
            RedirectStandardOutput = true,
            ArgumentList = { "--headless", "--", "--service=" + served.Base, "--smoke-check-for-update=" + install },
            Environment = { ["CALROTRO_TEST_LAUNCHER_VERSION"] = "1.0.0", ["XDG_DATA_HOME"] = Path.Combine(served.Folder, "user") },
        };
        using (var launcher = Process.Start(start)!)
        {
            // Only the first output line is read, and it must be exactly the marker.
            var output = await launcher.StandardOutput.ReadLineAsync();
            await launcher.WaitForExitAsync();
            Assert.Equal("OBMELIO_CHECK_UPDATE_OK", output);
            Assert.Equal(0, launcher.ExitCode);
        }
        // The staged copy waits for the launcher to exit, then copies itself over the install.
        var applied = Path.Combine(install, "version.txt");
        // SpinUntil returns false after 60 seconds without the file, which fails the assertion.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(applied), TimeSpan.FromSeconds(60)));
        Directory.Delete(scratch, recursive: true);
    }

    [Fact]
    public void CaptureWritesThePicture()
    {
        var picture = Path.Combine(Path.GetTempPath(), "obmelio-" + Guid.NewGuid().ToString("N") + ".png");
        var (exit, _) = Run("--capture=" + picture, "--open-settings", "--open-versions", "--open-redeem", "--tier-sample=Gold",
            "--transfer-sample=2", "--update-sample", "--update-blocked-sample", "--after-fade");
        Assert.Equal(0, exit);
        // A PNG file begins with the byte 0x89, so this checks that a picture was written and not
        // merely that a file exists.
        Assert.Equal(0x89, File.ReadAllBytes(picture)[0]);
        File.Delete(picture);
    }

    [Fact]
    public void SmokeTestStartsWithTheBuiltInCatalogue()
    {
        // No --service switch is passed, so this run has no service address to reach.
        var (exit, output) = Run("--smoke-test");
        Assert.Contains("OBMELIO_SMOKE_OK", output);
        Assert.Equal(0, exit);
    }
}
