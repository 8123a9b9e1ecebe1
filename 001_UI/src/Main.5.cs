using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using ObmeLio.Core;

public partial class Main : Control
{
    // Returns true when startup stops for an update.
    private async Task<bool> UpdateBeforeUse(string root, bool handOff = true)
    {
        if (_service is not ObmeLio.Core.CalrotroAccessService service || _downloads == null) return false;
        ShowGate("Checking for updates");

        LauncherUpdate update = null;
        try
        {
            // The check is linked to the lifetime token, so closing the launcher cancels it as
            // well as the timeout.
            using var check = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            check.CancelAfter(TimeSpan.FromSeconds(10)); // A network that never comes does not hold the launcher.
            update = await LauncherUpdater.CheckAsync(_downloads, service.BaseUrl,
                ReleaseInstaller.CurrentPlatform, LauncherVersion, _trust, check.Token);
        }
        catch (Exception) { }

        // A check that failed or timed out leaves update null, and startup continues with the
        // current build.
        if (update == null || !IsInsideTree())
        {
            _gate.Visible = false;
            return false;
        }

        var link = new Uri(service.BaseUrl, $"download/launcher/{LauncherUpdater.PublicName(ReleaseInstaller.CurrentPlatform)}").AbsoluteUri;
        var staging = Path.Combine(root, ".update");
        var archive = Path.Combine(staging, $"{update.Version}.archive");
        var unpacked = Path.Combine(staging, update.Version);

        // Whether this copy can update itself is checked before anything is downloaded.
        try
        {
            // Leftovers from earlier attempts are removed before the write probe.
            LauncherUpdater.Cleanup(root);
            Directory.CreateDirectory(staging);
            var probe = Path.Combine(staging, ".write-test");
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
        }
        catch (Exception error) when (error is UnauthorizedAccessException or IOException)
        {
            ShowGateDownload("This copy of ObmeLio cannot update itself. Download the new version to continue.", link);
            return true;
        }

        ShowGate("Updating to the latest version", 0);
        try
        {
            await LauncherUpdater.DownloadAsync(_downloads, service.BaseUrl, update, archive,
                new Progress<long>(n =>
                {
                    // The guard avoids dividing by an unknown size of zero, and the clamp keeps
                    // the bar at 100 or below.
                    if (update.Size > 0) _gateBar.Value = Math.Min(100, n * 100d / update.Size);
                }), _lifetime.Token);
        }
        catch (OperationCanceledException) { return true; }
        catch (Exception)
        {
            // Any other download failure lets startup continue on the current build. Only
            // cancellation, which means shutdown, stops it.
            _gate.Visible = false;
            return false;
        }

        try
        {
            LauncherUpdater.Extract(archive, unpacked);
            File.Delete(archive);
        }
        catch (InvalidDataException)
        {
            // A corrupt package is skipped. Any other extraction failure is treated as an
            // unwritable folder.
            _gate.Visible = false;
            return false;
        }
        catch (Exception)
        {
            ShowGateDownload("This copy of ObmeLio cannot update itself. Download the new version to continue.", link);
            return true;
        }

        _stagedUpdate = unpacked;
        ShowGate("Restarting", 100);
        // Without handoff the update is only staged, and it is applied when the launcher closes.
        if (!handOff) return true;
        if (HandOffUpdate(relaunch: true))
        {
            GetTree().Quit();
            return true;
        }
        ShowGateDownload("The update could not start. Download the new version to continue.", link);
        return true;
    }

    private async Task UpdateLauncher()
    {
        // The check never overlaps another, and it never runs again once an update is staged or a
        // download link is offered.
        if (_selfUpdateRoot == null || _launcherChecking || _stagedUpdate != null || _updateLink != null) return;
        _launcherChecking = true;
        try
        {
            var prepared = await PrepareLauncherUpdate(_selfUpdateRoot);
            if (prepared == null || !IsInsideTree()) return;
            _stagedUpdate = prepared.Value.Root;
            _launcherUpdate.Visible = true;
            _launcherUpdate.TooltipText = $"ObmeLio {prepared.Value.Update.Version} is ready. It is also applied when you close the launcher.";
        }
        catch (InvalidDataException)
        {
            // An unusable package is ignored.
        }
        catch (Exception error) when (error is UnauthorizedAccessException ||
                                      (error is IOException && error is not InvalidDataException))
        {
            // The application itself cannot be replaced here. Saying plainly beats a button that does nothing.
            if (!IsInsideTree() || _service is not ObmeLio.Core.CalrotroAccessService service) return;
            _launcherUpdate.Text = "Launcher Update";
            _launcherUpdate.TooltipText = "A new ObmeLio is available. This folder cannot be updated in place: download it again.";
            _launcherUpdate.Visible = true;
            _updateLink = new Uri(service.BaseUrl, $"download/launcher/{LauncherUpdater.PublicName(ReleaseInstaller.CurrentPlatform)}").AbsoluteUri;
        }
        catch (Exception) { }
        finally
        {
            _launcherChecking = false;
        }
    }

    private void LauncherUpdatePressed()
    {
        // A link is set only when the folder cannot be replaced, so the button opens the download
        // page instead.
        if (_updateLink != null)
        {
            OS.ShellOpen(_updateLink);
            return;
        }
        // The application must not be replaced while a download or a move is still running.
        if (_installCancel != null || _moveCancel != null)
        {
            Status = "Finish the download or move first";
            return;
        }
        if (HandOffUpdate(relaunch: true))
        {
            GetTree().Quit();
            return;
        }
        Status = "The launcher update could not start. It is tried again next time";
    }

    // Replacing ourselves: a detached copy waits for this launcher to exit and then writes over it.
    private bool HandOffUpdate(bool relaunch)
    {
        if (_stagedUpdate == null || _updateHandedOff) return false;
        try
        {
            var executable = OS.GetExecutablePath();
            var root = LauncherUpdater.InstallRoot(executable);
            // This is the staged build's executable at the same relative path as the running one.
            // If it is missing, nothing is started.
            var updated = Path.Combine(_stagedUpdate, Path.GetRelativePath(root, executable));
            if (!File.Exists(updated)) return false;

            // The copy waits for this process to exit and reopens the launcher only when asked. It does not run
            // out of the folder it is about to replace.
            var handoff = new System.Diagnostics.ProcessStartInfo(updated)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(updated)
            };
            // Godot passes the arguments after "--" to the program as user arguments. The wait pid
            // lets the copy know when this process is gone.
            foreach (var argument in new[] { "--headless", "--", "--apply-update=" + root, "--wait-pid=" + System.Environment.ProcessId })
                handoff.ArgumentList.Add(argument);
            if (relaunch) handoff.ArgumentList.Add("--relaunch");
            System.Diagnostics.Process.Start(handoff)?.Dispose();
            // Setting this flag stops _ExitTree from starting a second copy after a handoff that
            // already happened.
            _updateHandedOff = true;
            return true;
        }
        catch (Exception) { return false; }
    }

    // Runs headless in a nested process started with the staged release. The argument names the install
    // that is being replaced.
    private void ApplyStagedUpdate(string[] args)
    {
        var exitCode = 0;
        try
        {
            var wanted = args.First(a => a.StartsWith("--apply-update=")).Substring("--apply-update=".Length);
            var source = Path.GetFullPath(wanted);
            var target = LauncherUpdater.InstallRoot(OS.GetExecutablePath());

            // This copy must stand in the .update folder of the install it is told to replace; anything else
            // is rejected before a single file is touched.
            var installDirectory = Path.GetFullPath(Path.Combine(target, "..", ".."));
            // This copy's root must sit directly in a folder named .update, and two levels up from
            // it must be the install given in the argument. For example, root/.update/2.1 passes
            // only for root.
            var updateDirectory = Path.GetFileName(Path.GetDirectoryName(target.TrimEnd(Path.DirectorySeparatorChar)));
            if (installDirectory.TrimEnd(Path.DirectorySeparatorChar) != source.TrimEnd(Path.DirectorySeparatorChar) ||
                updateDirectory != ".update")
                throw new InvalidOperationException("Unexpected update location.");

            // The launcher is still running. Files it has open cannot be replaced, so this waits for it to exit
            // cleanly instead of failing and leaving a half-finished copy behind.
            var waitFor = args.FirstOrDefault(a => a.StartsWith("--wait-pid="))?.Substring("--wait-pid=".Length);
            if (int.TryParse(waitFor, out var pid))
            {
                try
                {
                    using var process = System.Diagnostics.Process.GetProcessById(pid);
                    // The wait ends after 30 seconds even if the launcher is still running, and
                    // the files are replaced anyway.
                    process.WaitForExit(30000);
                }
                catch (ArgumentException) { }
            }

            // Here target is this staged copy's root and source is the install being replaced; the
            // argument order matters.
            LauncherUpdater.Apply(target, source);
            if (args.Contains("--relaunch"))
            {
                // The executable keeps its relative path, so the same path resolved inside the
                // replaced install reopens the updated launcher.
                var updated = Path.Combine(source, Path.GetRelativePath(target, OS.GetExecutablePath()));
                var info = new System.Diagnostics.ProcessStartInfo(updated);
                info.UseShellExecute = false;
                info.WorkingDirectory = Path.GetDirectoryName(updated);
                System.Diagnostics.Process.Start(info)?.Dispose();
            }
        }
        catch (Exception error)
        {
            GD.PushError($"Launcher update failed: {error.Message}");
            exitCode = 1;
        }
        // An exit code of 1 means the replacement failed, including a missing --apply-update
        // argument, which makes First throw.
        GetTree().Quit(exitCode);
    }

    private static string SignInMessage(string code) => code switch
    {
        "cancelled" => "Sign-in cancelled",
        "busy" => "Patreon is busy. Try again shortly",
        "account_disabled" => "Account unavailable",
        "timeout" => "Sign-in timed out",
        "browser" => "Could not open the browser",
        _ => "Sign-in unavailable"
    };

    public override void _ExitTree()
    {
        // Closing with a staged update applies it without reopening the launcher. This is why the
        // tooltip says it is applied on close.
        HandOffUpdate(relaunch: false);
        _signInCancel?.Cancel();
        _installCancel?.Cancel();
        _lifetime.Cancel();
        _lifetime.Dispose();
        _http?.Dispose();
        _downloads?.Dispose();
    }
}
