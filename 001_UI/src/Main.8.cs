/*
 * Drives launcher startup. A staged-update apply run is handed off first and returns at once.
 * Otherwise Start fits the window, sets the theme, resolves the service URL, picks an access
 * service and an installer, builds the UI, may run the self-update gate and loads the catalog.
 * Each smoke flag then exercises one path, prints a marker and quits with exit code 0 on success
 * or 1 on failure. Capture mode instead stages sample UI state and saves a PNG of the viewport. UI
 * checks rely on Build and LoadCatalog having already run.
 */
using Godot;
using ObmeLio.Core;
using ObmeLio.UI;
using System;
using System.IO;
using System.Linq;

public partial class Main : Control
{
    async System.Threading.Tasks.Task Start()
    {
        // An apply run skips the whole UI, so this check must come before any window or theme
        // setup.
        if (OS.GetCmdlineUserArgs().Any(a => a.StartsWith("--apply-update=")))
        {
            ApplyStagedUpdate(OS.GetCmdlineUserArgs());
            return;
        }
        // Captures and smoke runs keep their default window size, so screenshots and checks do not
        // depend on the monitor.
        if (!OS.GetCmdlineUserArgs().Any(a => a.StartsWith("--capture=") || a.StartsWith("--smoke")))
            FitWindowToScreen();
        Theme = LauncherTheme.Create(true);

        string? serviceUrl = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--service="))?[10..];
        // A capture counts as a local test only when no service is given.
        _localTest = OS.GetCmdlineUserArgs().Contains("--smoke-test")
            || (OS.GetCmdlineUserArgs().Any(a => a.StartsWith("--capture=")) && serviceUrl is null);
        string? resolved = _localTest ? null : serviceUrl is not null
            ? (Uri.TryCreate(serviceUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out Uri? serviceUri)
                && serviceUri.IsLoopback ? await LocalTestService(serviceUri.AbsoluteUri) : null) ?? serviceUrl
            : await LocalTestService(null);
        // A dev session is only created in local test runs that install or ask to start signed in.
        if (_localTest && (OS.GetCmdlineUserArgs().Contains("--smoke-install")
            || OS.GetCmdlineUserArgs().Contains("--signed-in")))
            _devSession = await DevSession(resolved);
        // Only a CalrotroAccessService gets an installer; the offline local test (no service resolved) has none.
        _service = resolved is null && _localTest ? new UnconfiguredAccessService() : CreateService(resolved);
        // CreateInstaller must finish before Build and the install smoke path, which reads
        // _installer.
        if (_service is CalrotroAccessService service) await CreateInstaller(service);
        Build();
        // Self-update is skipped for captures and inside the editor.
        if (!System.Linq.Enumerable.Any(OS.GetCmdlineUserArgs(), a => a.StartsWith("--capture=")) && !OS.HasFeature("editor"))
        {
            _selfUpdateRoot = LauncherUpdater.InstallRoot(OS.GetExecutablePath());
            // A true result ends startup here, before the catalog is loaded.
            if (await UpdateBeforeUse(_selfUpdateRoot, true)) return;
        }
        await LoadCatalog();
        if (OS.GetCmdlineUserArgs().Contains("--smoke-test"))
        {
            // The offline smoke test expects exactly one product, a disabled download button and
            // no signed-in user.
            if (_catalog is null || _catalog.Products.Count != 1 || !_download.Disabled || _service.Status.SignedIn)
            {
                GetTree().Quit(1);
                return;
            }
            GD.Print("OBMELIO_SMOKE_OK");
            GetTree().Quit(0);
            return;
        }
        if (OS.GetCmdlineUserArgs().Contains("--smoke-online"))
        {
            string expected = string.Join(",", _catalog?.Products.Select(p => p.Id) ?? Array.Empty<string>());
            // Online data passes only with both products in this order, each needing sign-in and
            // having a cover, and the sign-in button enabled.
            bool expectedData = _localTest
                && _catalog?.Source == CatalogSource.Online
                && expected is "culture,sample-pack"
                && _catalog.Products.All(p => p.Access is ProductAccess.SignInRequired && p.Cover is not null)
                && !_signIn.Disabled;

            // The generation and snapshot are saved so the check can prove Refresh replaced the
            // catalog rather than left it unchanged.
            int refreshGeneration = _catalogGeneration;
            CatalogSnapshot? beforeRefresh = _catalog;
            Refresh();
            // Polls every 0.05 s for at most 100 tries, about 5 s, while a check is running.
            for (int attempt = 0; attempt < 100 && _checking; attempt++)
                await ToSignal(GetTree().CreateTimer(0.05), SceneTreeTimer.SignalName.Timeout);
            // The generation must advance by exactly one, so a second concurrent refresh also
            // fails the check.
            bool checkedForUpdates = _catalogGeneration == refreshGeneration + 1
                && !ReferenceEquals(_catalog, beforeRefresh)
                && _catalog?.Source == CatalogSource.Online
                && Status == "Up to date";
            if (!checkedForUpdates) expected += " check-for-updates-did-not-fetch";

            bool ok = expectedData && checkedForUpdates;
            GD.Print(ok ? "OBMELIO_ONLINE_OK " + expected
                : "OBMELIO_ONLINE_FAILED " + expected + " " + Status);
            GetTree().Quit(ok ? 0 : 1);
            return;
        }
        if (OS.GetCmdlineUserArgs().Contains("--smoke-agreement"))
        {
            ProductAccess? before = _catalog?.Products.FirstOrDefault(p => p.Id == "culture")?.Access;
            int shown = 0;
            // Waits up to about 5 s (50 × 0.1 s) for the agreement dialog to appear on its own.
            while (shown++ < 50 && !_agreementDialog.Visible)
                await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
            // The dialog only counts if its text contains the expected wording.
            bool dialogShown = _agreementDialog.Visible && _agreementText.Text.Contains("decompile");
            // The pass file counts as freshly written if its timestamp is at or after this mark,
            // set one second before acceptance.
            DateTime accepted = DateTime.UtcNow.AddSeconds(-1);
            // The dialog is hidden before accepting, so the check calls AcceptAgreement directly
            // rather than through a button.
            _agreementDialog.Hide();
            bool ok = await AcceptAgreement();
            ProductAccess? after = _catalog?.Products.FirstOrDefault(p => p.Id == "culture")?.Access;
            DateTime? written = AccessStore.WrittenAt(_passPath);
            bool wroteNow = written is not null && written.Value >= accepted;
            // Success needs the terms-required to available transition, the dialog, a true accept
            // and a new pass file all at once.
            bool result = before == ProductAccess.TermsRequired && dialogShown && ok
                && after == ProductAccess.Available && wroteNow;
            GD.Print(result ? "OBMELIO_AGREEMENT_OK"
                : $"OBMELIO_AGREEMENT_FAILED before={before} shown={dialogShown} accepted={ok} after={after} pass={wroteNow}");
            GetTree().Quit(result ? 0 : 1);
            return;
        }
        if (OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--smoke-self-update=")) is string smokeUpdate)
        {
            string destination = smokeUpdate["--smoke-self-update=".Length..];
            try
            {
                (LauncherUpdate Update, string Path)? staged = _localTest ? await PrepareLauncherUpdate(destination) : null;
                if (staged is null) { GD.Print("OBMELIO_SELF_UPDATE_NONE"); GetTree().Quit(1); return; }
                LauncherUpdater.Apply(staged.Value.Path, destination);
                // Cleanup runs on the same destination right after Apply, and a throw from either
                // is reported as FAILED.
                LauncherUpdater.Cleanup(destination);
                GD.Print("OBMELIO_SELF_UPDATE_OK " + staged.Value.Update.Version);
                GetTree().Quit(0);
            }
            catch (Exception error)
            {
                GD.Print("OBMELIO_SELF_UPDATE_FAILED " + error.GetType().Name + " " + error.Message);
                GetTree().Quit(1);
            }
            return;
        }
        if (OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--smoke-update-gate=")) is string smokeGate)
        {
            if (!_localTest) { GD.Print("OBMELIO_UPDATE_GATE_FAILED not local"); GetTree().Quit(1); return; }
            string destination = smokeGate["--smoke-update-gate=".Length..];
            // Passing false changes how the gate runs compared with the startup call.
            bool decision = await UpdateBeforeUse(destination, false);
            bool staged = _stagedUpdate is { } path && path.StartsWith(destination) && Directory.Exists(path);
            // NONE means no update and no gate. OK means staged under the destination with the
            // gate showing "Restarting" and no button. BLOCKED means nothing staged but the gate
            // offers its button. Only FAILED exits 1.
            string result = !decision && !_gate.Visible ? "NONE"
                : decision && staged && _gate.Visible && _gateText.Text == "Restarting" && !_gateButton.Visible ? "OK"
                : decision && !staged && _gate.Visible && _gateButton.Visible ? "BLOCKED"
                : "FAILED " + _gateText.Text;
            GD.Print("OBMELIO_UPDATE_GATE_" + result);
            GetTree().Quit(result.StartsWith("FAILED") ? 1 : 0);
            return;
        }
        if (OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--smoke-check-for-update=")) is string smokeCheck)
        {
            if (!_localTest) { GD.Print("OBMELIO_CHECK_UPDATE_FAILED not local"); GetTree().Quit(1); return; }
            // Overriding the root makes Refresh look for the launcher update under the test
            // destination.
            _selfUpdateRoot = smokeCheck["--smoke-check-for-update=".Length..];
            bool before = _launcherUpdate.Visible;
            Refresh();
            // Waits up to 20 s (400 × 0.05 s) while either the catalog or the launcher check is
            // still running.
            for (int i = 0; i < 400 && (_checking || _launcherChecking); i++)
                await ToSignal(GetTree().CreateTimer(0.05), SceneTreeTimer.SignalName.Timeout);
            bool staged = _stagedUpdate is { } path && path.StartsWith(_selfUpdateRoot) && Directory.Exists(path);
            // OK requires the banner hidden before, visible after, and a staged directory under
            // the root that exists.
            GD.Print(!before && _launcherUpdate.Visible && staged ? "OBMELIO_CHECK_UPDATE_OK" : _launcherUpdate.Visible ? "OBMELIO_CHECK_UPDATE_FAILED" : "OBMELIO_CHECK_UPDATE_NONE");
            GetTree().Quit(!before && _launcherUpdate.Visible && staged ? 0 : 1);
            return;
        }
        if (OS.GetCmdlineUserArgs().Contains("--smoke-install"))
        {
            // Picks the first product with a release for the current platform.
            Product? selected = _catalog?.Products.FirstOrDefault(p => p.Releases?.Any(o =>
                o.Platform == ReleaseInstaller.CurrentPlatform) == true);
            if (selected is null || _installer is null || _service is not CalrotroAccessService accessService)
            {
                GD.Print("OBMELIO_INSTALL_FAILED no release");
                GetTree().Quit(1);
                return;
            }
            Select(selected);
            string before = _download.Text;
            InstalledRelease? installed = await InstallSelected(selected, SelectedOffer, accessService);
            // Success needs the installed release to match the selected offer and the button to
            // read "Launch".
            bool ok = installed is not null && installed.Release == SelectedOffer!.ReleaseId && _download.Text == "Launch";
            GD.Print(ok ? $"OBMELIO_INSTALL_OK {before} {selected.Id} {installed!.Version} download_requests={_downloadRequests.Count}"
                : "OBMELIO_INSTALL_FAILED " + Status);
            GetTree().Quit(ok ? 0 : 1);
            return;
        }
        string[] args = OS.GetCmdlineUserArgs();
        if (args.FirstOrDefault(a => a.StartsWith("--capture=")) is string capture)
        {
            // With a real service, waits 1.5 s before capturing.
            if (serviceUrl is not null) await ToSignal(GetTree().CreateTimer(1.5), SceneTreeTimer.SignalName.Timeout);
            if (args.Contains("--open-settings")) ShowSettings(_settingsButton);
            if (args.Contains("--open-versions") && _offers.Visible) _offers.ShowList();
            if (args.Contains("--open-redeem")) SettingsChosen(0);
            if (args.FirstOrDefault(x => x.StartsWith("--tier-sample=")) is string tier)
                _tierBadge.Show("patron", tier["--tier-sample=".Length..]);
            if (args.FirstOrDefault(x => x.StartsWith("--transfer-sample=")) is string transfer)
            {
                _progress.Visible = true;
                // A transfer sample ending in "2" shows the early 8% state, and any other value
                // shows the 50% state.
                if (transfer.EndsWith("2"))
                {
                    _progress.Value = 8;
                    _transfer.Show(8, "1.2 GB of 14.9 GB", "9.8 MB/s", "about 1 h 4 min left");
                }
                else
                {
                    _progress.Value = 50;
                    _transfer.Show(50, "7.4 GB of 14.9 GB", "149.6 MB/s", "less than a minute left");
                }
            }
            if (args.Contains("--update-sample")) ShowGate("Updating to the latest version", 40);
            if (args.Contains("--update-blocked-sample")) ShowGateDownload(
                "This copy of ObmeLio cannot update itself. Download the new version to continue.",
                "https://example.invalid/");
            if (args.Contains("--after-fade"))
                await ToSignal(GetTree().CreateTimer(4), SceneTreeTimer.SignalName.Timeout);
            // Three process frames and then a post-draw signal let layout and rendering settle
            // before the viewport is read.
            for (int frame = 0; frame++ < 3;)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            // The slice removes the ten-character "--capture=" prefix, leaving the output path,
            // and a failed save exits 1.
            Error error = GetViewport().GetTexture().GetImage().SavePng(capture[10..]);
            GetTree().Quit(error == Error.Ok ? 0 : 1);
        }
    }
}
