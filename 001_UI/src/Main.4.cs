/*
 * Runs the launcher window's long actions: moving, uninstalling, installing and launching games,
 * accepting agreements, signing in, redeeming codes, loading product art and showing the
 * launcher-update gate. The main button goes through ActionPressed, which pauses a running
 * install, offers a pending agreement, launches a complete install or hands off to
 * InstallSelected. Each long action keeps its own cancellation source (_moveCancel,
 * _installCancel, _signInCancel), linked to _lifetime so closing the window cancels it too. A
 * non-null source marks that action as running, and its finally block disposes and clears it. Art
 * loads use generation counters and per-media caches so only the latest request changes the
 * screen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using ObmeLio.Core;
using ObmeLio.UI;

public partial class Main : Control
{
    /// <summary>Moves the installed copy of a product to a new folder, with progress
    /// on the shared bar. Cancelling leaves everything where it was.</summary>
    private async void MoveTo(Product product, string chosen)
    {
        if (_installer is null) return;
        // While this source is set, a move counts as running: ActionPressed will neither install
        // nor offer the agreement.
        _moveCancel = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        CancellationToken cancel = _moveCancel.Token;
        _progress.Value = 0;
        _progress.Visible = true;
        Status = "Moving " + product.Name;
        UpdateAction();
        try
        {
            // The target is derived from the chosen location, plus InstallFolder (or Name when
            // that is null) and the id; anything it throws is caught by the handlers below.
            string folder = ReleaseInstaller.FolderFor(chosen, product.InstallFolder ?? product.Name, product.Id);
            await _installer.MoveAsync(product.Id, folder, new Progress<(long Done, long Total)>(step =>
            {
                // Reports after cancellation are dropped, and a zero Total is skipped to avoid
                // dividing by zero. Example: 536,870,912 of 2,147,483,648 bytes gives 25% and
                // "512.0 MB of 2.0 GB".
                if (cancel.IsCancellationRequested || step.Total == 0) return;
                double percent = step.Done * 100.0 / step.Total;
                _progress.Value = percent;
                Status = $"Moving {product.Name} · {percent:0}% · {FormatSize(step.Done)} of {FormatSize(step.Total)}";
            }), cancel);
            // Reached only after MoveAsync has completed without throwing.
            Status = product.Name + " moved to " + folder;
        }
        catch (OperationCanceledException) { Status = "Move stopped. Nothing was moved"; }
        catch (InsufficientSpaceException exception)
        { Status = "Not enough free space there: " + FormatSize(exception.Needed) + " needed"; }
        catch (InvalidOperationException exception) { Status = exception.Message; }
        catch (ArgumentException exception) { Status = exception.Message; }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        { Status = "Could not move " + product.Name + ". Close it if it is running, then try again"; }
        finally
        {
            // After the awaits the node may have left the tree, so the controls are touched only
            // while it is still inside it.
            _moveCancel?.Dispose(); _moveCancel = null;
            if (IsInsideTree())
            {
                _progress.Visible = false;
                UpdateAction();
            }
        }
    }

    /// <summary>Asks before deleting the installed copy of the selected offer.</summary>
    private void UninstallPressed()
    {
        // Needs an installer, a current product, a selected offer and an installed release for
        // that offer; otherwise the press does nothing.
        if (_installer is null || _current is not { } product || SelectedOffer is not { } offer
            || InstalledFor(product.Id, offer) is not { } installed) return;
        // The folder and size are read now, so the question shows what is on disk when it is
        // asked.
        string folder = _installer.InstallDirectory(product.Id, installed.Series);
        _confirm.DialogText = $"Uninstall {product.Name} {installed.Version}?\n\n"
            + $"{FormatSize(_installer.InstalledSize(product.Id, installed.Series))} of files are deleted from\n{folder}";
        _confirm.OkButtonText = "Uninstall";
        _confirm.CancelButtonText = "Cancel";
        // Stored, not run: nothing is deleted until this action is invoked. The lambda captures
        // product and installed, so it targets the selection the question named, even if the
        // selection changes meanwhile.
        _confirmed = () =>
        {
            try
            {
                _installer.Uninstall(product.Id, installed.Series);
                Status = product.Name + " " + installed.Version + " uninstalled";
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
                Status = "Could not uninstall " + product.Name + ". Close it if it is running, then try again";
            }
            // Runs after both success and failure so the button reflects the result.
            UpdateAction();
        };
        // A height of 0 leaves the dialog's height to its content; only the width is fixed at 460.
        _confirm.PopupCentered(new Vector2I(460, 0));
    }

    /// <summary>The install-location dialog's answer: either a move of the
    /// installed copy, or the folder the next install goes to.</summary>
    private void LocationChosen(string folder)
    {
        if (_installer is null || _current is null) return;
        // One dialog serves both uses, and _choosingMove decides which. The move path hands over
        // to MoveTo, which reports its own status.
        if (_choosingMove) { MoveTo(_current, folder); return; }
        try
        {
            // Built the same way as in MoveTo, so a chosen location gives the same folder for
            // installs and moves.
            string chosen = ReleaseInstaller.FolderFor(
                folder, _current.InstallFolder ?? _current.Name, _current.Id);
            _installer.SetInstallFolder(_current.Id, chosen);
            Status = "Install location changed";
        }
        catch (InvalidOperationException exception) { Status = exception.Message; }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Unlike in MoveTo, an ArgumentException here gets the generic message, not its own
            // text.
            Status = "That folder cannot be used. Choose another one";
        }
        UpdateAction();
    }

    /// <summary>
    /// Binary units. Below 1 MiB the size is whole KB with a floor of 1, so 0 or 500 bytes read "1
    /// KB" and 1,536 reads "1 KB". Below 1 GiB, MB with one decimal (5,242,880 gives "5.0 MB");
    /// above that, GB (3,221,225,472 gives "3.0 GB").
    /// </summary>
    private static string FormatSize(long bytes)
    {
        return bytes switch
        {
            < 1024L * 1024L * 1024L => bytes < 1024L * 1024L
                ? $"{Math.Max(1, bytes / 1024)} KB" : $"{bytes / 1048576.0:0.0} MB",
            _ => $"{bytes / 1073741824.0:0.0} GB"
        };
    }

    private async void ActionPressed()
    {
        // A running install turns the button into Pause. _paused is set before Cancel so
        // InstallSelected reports a pause, and the button stays disabled until that install
        // unwinds and calls UpdateAction.
        if (_installCancel is not null)
        {
            _paused = true;
            _installCancel.Cancel();
            _download.Disabled = true;
            Status = "Pausing";
            return;
        }
        // A press before the agreement is accepted offers the agreement.
        if (_moveCancel is null && _current?.Access is ProductAccess.TermsRequired)
        { OfferAgreement(_current.Id, asked: true); return; }
        // A running move blocks both launch and install, and only the concrete access service can
        // authorise downloads.
        if (_moveCancel is not null || _current is not { } product || SelectedOffer is not { } offer
            || _installer is null || _service is not CalrotroAccessService service) return;

        InstalledRelease installed = InstalledFor(product.Id, offer);
        // Same build with nothing missing: open the game. Anything else is an install.
        if (installed is { } current && current.Release == offer.ReleaseId
            && _installer.MissingFiles(product.Id, current) == 0)
        { Launch(product, current); return; }

        // The returned release is not used here; the status line already reports the outcome.
        await InstallSelected(product, offer, service);
    }

    /// <summary>Downloads and installs one offer; returns the installed release, or null.</summary>
    private async Task<InstalledRelease> InstallSelected(Product product, ReleaseOffer offer, CalrotroAccessService service)
    {
        // Cleared so a pause from an earlier run cannot label this run's cancellation.
        _paused = false;
        // A non-null _installCancel is how ActionPressed knows to pause instead of starting a
        // second install.
        _installCancel = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // The local test can stop at a named byte count to exercise pause and resume.
        long pauseAfter = _localTest
            && long.TryParse(System.Environment.GetEnvironmentVariable("CALROTRO_TEST_PAUSE_AFTER_BYTES"), out var byteLimit) && byteLimit > 0
            ? byteLimit : long.MaxValue;
        // When the test limit is set, the installer stops at that byte count, and _paused is
        // preset so the stop reads as a pause. Otherwise long.MaxValue keeps the Done >=
        // pauseAfter check below from firing.
        if (pauseAfter != long.MaxValue)
        {
            _installer.StopAfterBytes = pauseAfter;
            _paused = true;
        }
        // speed feeds the shown transfer rate and pace the time-left estimate; both are updated
        // with the same running byte count.
        TransferRate speed = new(5), pace = new(30);
        _progress.Value = 0;
        _progress.Visible = true;
        UpdateAction();
        // Stays null on every failure path, which is what callers receive.
        InstalledRelease result = null;
        try
        {
            // The grant is obtained before any file changes, and a pause cancels this call too.
            ReleaseGrant grant = await service.AuthoriseReleaseAsync(offer.ReleaseId, _installCancel.Token);
            // Read again after the await, because the installed state may have changed while
            // authorising.
            InstalledRelease existing = InstalledFor(product.Id, offer);
            // Another series is installed and this one is not: adopt it in place,
            // so the update replaces it rather than installing beside it.
            if (existing is not null && existing.Series != offer.Series
                && _installer.Installed(product.Id, offer.Series) is null)
            {
                // The return inside try still runs the finally, so the progress bar is hidden and
                // the source is disposed.
                try { _installer.Adopt(product.Id, existing.Series, offer.Series); }
                catch (Exception exception)
                    when (exception is IOException || exception is UnauthorizedAccessException)
                { Status = "Could not update " + product.Name + ". Close it if it is running, then try again"; return null; }
            }
            // The delegate lets the installer ask for a fresh grant for the same release with its
            // own token. forceReplace is false.
            result = await _installer.InstallAsync(product.Id, grant,
                ct => service.AuthoriseReleaseAsync(offer.ReleaseId, ct), forceReplace: false,
                progress: new Progress<InstallProgress>(record =>
                {
                    // `!= false` is true when the source is gone or cancelled. Progress<T> posts
                    // reports asynchronously, so late ones arriving after a pause or after the
                    // finally are dropped.
                    if (_installCancel?.IsCancellationRequested != false) return;
                    // The test limit acts like a user pause once the reported bytes reach it.
                    if (record.Done >= pauseAfter) { _paused = true; _installCancel.Cancel(); }
                    // An empty total counts as complete (100%), not as a division by zero.
                    double percent = record.Total == 0 ? 100 : record.Done * 100.0 / record.Total;
                    _progress.Value = percent;
                    // Verification has no transfer rate, so the transfer panel is hidden and the
                    // trackers are not updated.
                    if (record.Verifying)
                    {
                        _transfer.Visible = false;
                        Status = "Checking downloaded files";
                        return;
                    }
                    double rate = speed.Update(record.Done);
                    // Bytes left go in with pace's rate. Example: Total 100 MiB and Done 40 MiB
                    // passes 60 MiB to TimeLeft.
                    string remaining = TransferRate.TimeLeft(record.Total - record.Done, pace.Update(record.Done));
                    // Below a megabyte the numbers are noise, so a small file keeps
                    // the plain status line.
                    if (record.Total < 1024L * 1024L)
                    {
                        Status = $"Installing {percent:0}%";
                        return;
                    }
                    // For large downloads the transfer panel replaces the status line, which is
                    // cleared only when it has text.
                    if (Status.Length > 0) Status = "";
                    // A rate of zero or less shows no speed, not "0 KB/s".
                    _transfer.Show(percent, FormatSize(record.Done) + " of " + FormatSize(record.Total),
                        rate > 0 ? FormatSize((long)rate) + "/s" : "", remaining);
                    // tooltip: hover hint, never stuffed into the status line.
                    _progress.TooltipText = record.Connections > 0
                        ? $"{record.Connections} connection{(record.Connections == 1 ? "" : "s")}, adjusted automatically for the fastest download"
                        : "";
                }), _installCancel.Token);
            // Reached only when InstallAsync returned a release.
            Status = product.Name + " " + result.Version + " installed";
        }
        catch (OperationCanceledException) when (_paused)
        { Status = $"Paused at {_progress.Value:0}%. Resume continues from here"; }
        catch (OperationCanceledException) { Status = "Install stopped. Resume continues from here"; }
        catch (HttpRequestException) { Status = "Download interrupted. Check your connection, then click Resume"; }
        catch (InsufficientSpaceException exception)
        { Status = "Not enough disk space: " + FormatSize(exception.Needed) + " more is needed"; }
        catch (ReleaseAccessException exception)
        {
            // Any code not listed, including unknown ones, is treated as the release not being
            // available to this user.
            Status = exception.Code switch
            {
                "sign_in" => "Sign in again",
                "terms_required" => "Accept the Calrotro Access Agreement first",
                "paused" => "Downloads are paused. Try again later",
                "unavailable" => "Calrotro Access is unavailable",
                "busy" => "Calrotro Access is busy. Try again in a minute",
                _ => "This release is not available to you"
            };
        }
        catch (InvalidDataException) { Status = "Download failed verification. Try again"; }
        catch (IOException exception) when (exception.Message.Contains("disk space"))
        { Status = "Not enough disk space"; }
        catch (Exception) { Status = "Install failed"; }
        finally
        {
            // The same cleanup as in MoveTo. Clearing the source returns the main button from
            // Pause to its normal role.
            _installCancel?.Dispose(); _installCancel = null;
            if (IsInsideTree())
            {
                _progress.Visible = false; _transfer.Visible = false;
                UpdateAction();
            }
        }
        return result;
    }

    /// <summary>Refreshes the membership record of a signed-in user with a pass,
    /// unless it was written within <paramref name="maxAge"/>; <paramref name="limit"/>
    /// bounds how long the refresh may take. Failures are left for the next pass.</summary>
    private async Task SyncMembership(bool online, TimeSpan maxAge, TimeSpan? limit = null)
    {
        // Skipped when offline, signed out, or when there is no pass path to read or write.
        if (!online || _service is not CalrotroAccessService service || !service.Status.SignedIn
            || _passPath.Length == 0) return;
        var at = AccessStore.WrittenAt(_passPath);
        // No recorded write time forces a refresh. A maxAge of zero refreshes unless the time lies
        // in the future; with one hour, a record written 20 minutes ago is kept.
        if (at is not null && DateTime.UtcNow - at < maxAge) return;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Without a limit, only the window's lifetime bounds the refresh.
        if (limit is { } bound) deadline.CancelAfter(bound);
        try
        {
            // An unprompted "terms_required" answer offers the agreement with asked false, so it
            // is shown at most once per sign-in.
            if (await service.RefreshMembershipAsync(_passPath, deadline.Token) == "terms_required")
                OfferAgreement(null, false);
        }
        catch (Exception) { }
    }

    /// <summary>Offers the pending agreements for a product: at most once per
    /// sign-in, unless the user asked for it.</summary>
    private async void OfferAgreement(string product, bool asked)
    {
        // `&&` binds tighter than `||`: an unprompted offer is skipped once one has been made,
        // while a request the user made is skipped only when busy, the dialog is already open, or
        // the user is signed out.
        if (_agreementBusy || !asked && _agreementOffered || _agreementDialog.Visible
            || _service is not CalrotroAccessService service || !service.Status.SignedIn) return;
        // Both flags are set before the await, so calls during the fetch return at once.
        // _agreementOffered stays set until the next sign-in clears it.
        _agreementOffered = _agreementBusy = true;
        try
        {
            var pending = await service.GetTermsAsync(product, _lifetime.Token);
            if (pending is null)
            {
                // Null means the terms could not be fetched.
                if (!service.Status.SignedIn)
                { await LoadCatalog(); Status = "Sign in again"; }
                else if (asked) Status = "Calrotro Access is unavailable";
            }
            else if (pending.Count == 0)
            {
                // With nothing pending, a user request reloads the catalog; an unprompted offer
                // does nothing.
                if (asked) await LoadCatalog();
            }
            else
            {
                // Only what is shown is what gets accepted.
                _agreementTerms = pending; _agreementProduct = product;
                // Terms are joined with blank lines and shown scrolled to the top.
                _agreementText.Text = string.Join("\n\n", pending.Select(term => term.Body));
                _agreementScroll.ScrollVertical = 0;
                _agreementDialog.PopupCentered();
            }
        }
        catch (OperationCanceledException) { }
        finally { _agreementBusy = false; }
    }

    /// <summary>Accepts every displayed agreement by its own reference.</summary>
    private async Task<bool> AcceptAgreement()
    {
        if (_service is not CalrotroAccessService service) return false;
        // Terms are accepted one by one in order. The first that is not accepted stops the loop,
        // and the ones before it stay accepted.
        foreach (var term in _agreementTerms)
        {
            switch (await service.AcceptTermsAsync(term, _lifetime.Token))
            {
                case "accepted": continue;
                // What the user read is no longer what would be written, so it
                // must be offered again rather than accepted silently.
                case "changed":
                    Status = "The agreement has changed. Read it again";
                    // asked is true, so the once-per-sign-in rule does not block the new offer.
                    OfferAgreement(_agreementProduct, true); return false;
                case "sign_in":
                    Status = "Sign in again";
                    await LoadCatalog();
                    return false;
                default:
                    Status = "Calrotro Access is unavailable";
                    return false;
            }
        }
        // Cleared so the accepted terms are not sent again. The membership record is then
        // force-refreshed before the catalog reloads.
        _agreementTerms = Array.Empty<AccessTerms>();
        await SyncMembership(online: true, maxAge: TimeSpan.Zero);
        await LoadCatalog();
        // Set after LoadCatalog, because reloading rewrites the status line.
        Status = "Agreement accepted"; return true;
    }

    /// <summary>Starts the installed game, after a membership refresh that is
    /// at most hourly and never holds the launch for long.</summary>
    private async void Launch(Product product, InstalledRelease installed)
    {
        // Refreshes at most hourly and waits no more than four seconds; failures are swallowed, so
        // the launch always proceeds.
        await SyncMembership(online: true, maxAge: TimeSpan.FromHours(1), limit: TimeSpan.FromSeconds(4));
        try
        {
            string path = _installer.LaunchPath(product.Id, installed);
            // The game runs directly, not through the shell, from its own folder. The Process
            // handle is disposed at once, so the launcher does not track the game.
            Process.Start(new ProcessStartInfo(path)
            {
                WorkingDirectory = Path.GetDirectoryName(path),
                UseShellExecute = false
            })?.Dispose();
            Status = product.Name + " launched";
        }
        catch (Exception) { Status = "Could not launch. Try repairing by reinstalling"; }
    }

    /// <summary>Loads the product's cover. Only the latest request may land;
    /// a missing or unreadable cover shows the hazard tape.</summary>
    private async Task ShowCover(Product product)
    {
        // Each call takes a new generation. If A is requested and then B, A's bytes arrive with 1
        // while the counter is 2, and they are discarded.
        int generation = ++_coverGeneration;
        _cover.Visible = true;
        // The old cover is cleared at once, so it does not stay up while the new one loads.
        _cover.Texture = null;
        if (product.Cover is null) { ShowHazardTape(); return; }
        byte[] bytes;
        try { bytes = await _service.GetMediaAsync(product.Cover, _lifetime.Token); }
        catch (Exception)
        {
            // A failed fetch shows the tape only if no newer request has started.
            if (generation == _coverGeneration) ShowHazardTape();
            return;
        }
        if (generation != _coverGeneration) return;
        var image = new Image();
        // The format comes from the first byte: 0x89 starts the PNG signature and 0xFF the JPEG
        // start marker; anything else is tried as WebP. Null or fewer than four bytes counts as
        // corrupt.
        Error error = bytes is null || bytes.Length < 4 ? Error.FileCorrupt
            : bytes[0] == 0x89 ? image.LoadPngFromBuffer(bytes)
            : bytes[0] == 0xFF ? image.LoadJpgFromBuffer(bytes)
            : image.LoadWebpFromBuffer(bytes);
        // No await follows, so no further generation check is needed.
        if (error != Error.Ok) { ShowHazardTape(); return; }
        _cover.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
        _cover.Texture = ImageTexture.CreateFromImage(image);
    }

    /// <summary>Shows the product's background blurred, cached per media hash;
    /// without one, a gradient derived from the product id.</summary>
    private async Task ShowBackdrop(Product product)
    {
        // A later call makes this one stale, and a stale call returns without touching the
        // backdrop.
        int generation = ++_backdropGeneration;
        string media = product.Background;
        if (media is not null)
        {
            // A cached blur is reused with no fetch and no new blur.
            if (Blurred.TryGetValue(media, out var cached)) { ShowImageBackdrop(cached); return; }
            try
            {
                byte[] bytes = await _service.GetMediaAsync(media, _lifetime.Token);
                if (generation != _backdropGeneration) return;
                var image = new Image();
                // Same first-byte format choice as the cover, but with more than four bytes
                // required.
                if (bytes is not null && bytes.Length > 4
                    && (bytes[0] == 0x89 ? image.LoadPngFromBuffer(bytes)
                        : bytes[0] == 0xFF ? image.LoadJpgFromBuffer(bytes)
                        : image.LoadWebpFromBuffer(bytes)) == Error.Ok)
                {
                    // The blurred texture is cached under the media hash before it is shown.
                    ShowImageBackdrop(Blurred[media] = BlurredTexture(image));
                    return;
                }
            }
            catch (Exception)
            {
                // A stale failure leaves the backdrop alone; a current one falls through to the
                // gradient, as does an undecodable image.
                if (generation != _backdropGeneration) return;
            }
        }
        // The gradient depends only on the product id, so each product keeps its own fallback.
        _backdrop.StretchMode = TextureRect.StretchModeEnum.Scale;
        _backdrop.Texture = GradientFor(product.Id);
        _backdropShade.Visible = false;
    }

    /// <summary>Hands a product icon, cached per media hash, to <paramref name="show"/>.</summary>
    private async Task ShowIcon(string sha, Action<ImageTexture> show)
    {
        // Icons are cached by media hash, so each one is fetched and decoded only once.
        if (!Icons.TryGetValue(sha, out var texture))
        {
            try
            {
                Image image = ProductArt.Decode(await _service.GetMediaAsync(sha, _lifetime.Token));
                // An undecodable icon is neither shown nor cached, so a later call fetches it
                // again.
                if (image is null) return;
                texture = Icons[sha] = ImageTexture.CreateFromImage(image);
            }
            catch (Exception) { return; }
        }
        // There is no generation check here: every call that finishes while the node is in the
        // tree hands its texture to show.
        if (IsInsideTree()) show(texture);
    }

    private void ShowImageBackdrop(ImageTexture texture)
    {
        _backdrop.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
        _backdrop.Texture = texture;
        // The shade is shown only over an image; the gradient path hides it.
        _backdropShade.Visible = true;
    }

    private static ImageTexture BlurredTexture(Image source) => ProductArt.Blurred(source);

    private static ImageTexture GradientFor(string id) => ProductArt.Gradient(id);

    private void ShowHazardTape()
    {
        // Tiled, so the stripes repeat instead of stretching.
        _cover.StretchMode = TextureRect.StretchModeEnum.Tile;
        _cover.Texture = ProductArt.HazardTape();
    }

    /// <summary>
    /// Locked and the fallback case both name the required tier when there is one.
    /// </summary>
    private static string AccessText(Product product) => product.Access switch
    {
        ProductAccess.Available => "Available",
        ProductAccess.Locked => product.RequiredTier is { } tier ? "Requires " + tier : "Locked",
        ProductAccess.RecheckRequired => "Sign in again to check membership",
        ProductAccess.Unverified => "Membership could not be checked",
        ProductAccess.TermsRequired => "Accept the Calrotro Access Agreement to download",
        _ => product.RequiredTier is { } required ? "Requires " + required : "Sign in to check access",
    };

    private void UpdateSignInButton()
    {
        // While sign-in waits on the browser, the button becomes Cancel and stays enabled.
        if (_signInCancel is not null)
        {
            _signIn.Visible = true;
            _signIn.Text = "Cancel";
            _signIn.Disabled = false;
            _signIn.TooltipText = "Stop waiting for the browser.";
            return;
        }
        var status = _service.Status;
        _signIn.Visible = !status.SignedIn;
        _signIn.Text = status.SignedIn ? "Sign out" : "Sign in";
        // Signed out with only a cached catalog, sign-in is disabled and shows the unavailable
        // hint.
        bool cachedOnly = _catalog?.Source == CatalogSource.Cached && !status.SignedIn;
        _signIn.Disabled = !status.Configured || cachedOnly;
        _signIn.TooltipText = !status.Configured || cachedOnly ? "Calrotro Access is unavailable."
            : status.SignedIn ? "Sign out on this computer." : "Sign in with Patreon in your browser.";
    }

    private async void Redeem()
    {
        // The code is sent exactly as typed.
        RedeemResult result = await _service.RedeemAsync(_redeemCode.Text, _lifetime.Token);
        // Cleared after every attempt that reached the service.
        _redeemCode.Text = "";
        Status = result.Outcome switch
        {
            "accepted" => "Code accepted",
            "invalid" => "Code not valid",
            "busy" => "Too many attempts. Try again later",
            "sign_in" => "Sign in again",
            _ => "Could not redeem code"
        };
        string message = Status;
        // Reloading rewrites the status line, so the outcome is put back after it.
        if (result.Accepted || result.Outcome == "sign_in") await LoadCatalog();
        Status = message;
    }

    private async void SignInPressed()
    {
        // A second press during sign-in cancels it; the cancellation is caught below and clears
        // the status.
        if (_signInCancel is not null) { _signInCancel.Cancel(); return; }
        try
        {
            if (_service.Status.SignedIn)
            {
                await _service.SignOutAsync(_lifetime.Token);
                // Signing out also removes the stored pass on this computer.
                if (_passPath.Length > 0) AccessStore.Clear(_passPath);
                await LoadCatalog();
                return;
            }
            _signInCancel = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            UpdateSignInButton();
            Status = "Continue in your browser";
            await _service.SignInAsync(_signInCancel.Token);
            // Cleared as soon as the browser step finishes, so the button leaves its Cancel state
            // before the refresh and reload.
            _signInCancel.Dispose();
            _signInCancel = null;
            // A new sign-in may offer the agreement unprompted again.
            _agreementOffered = false;
            // maxAge of zero forces a fresh membership record for the new account.
            await SyncMembership(online: true, maxAge: TimeSpan.Zero);
            await LoadCatalog();
        }
        catch (OperationCanceledException) { Status = ""; }
        catch (SignInException exception) { Status = SignInMessage(exception.Code); }
        catch (Exception) { Status = "Sign-in unavailable"; }
        finally
        {
            // Covers the failure paths; on success the source is already null, so nothing is
            // disposed twice.
            _signInCancel?.Dispose(); _signInCancel = null;
            if (IsInsideTree()) UpdateSignInButton();
        }
    }

    /// <summary>The launcher version for the update check: the local test may
    /// override it, otherwise the assembly's informational version.</summary>
    private string LauncherVersion
    {
        get
        {
            if (_localTest
                && System.Environment.GetEnvironmentVariable("CALROTRO_TEST_LAUNCHER_VERSION") is { Length: > 0 } testVersion)
                return testVersion;
            // Falls back to "dev" when the assembly carries no informational version.
            return typeof(Main).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? "dev";
        }
    }

    /// <summary>Checks for a newer launcher and, if there is one, downloads and
    /// unpacks it beside the install. Null when there is nothing to apply.</summary>
    private async Task<(LauncherUpdate Update, string Root)?> PrepareLauncherUpdate(string installRoot)
    {
        if (_service is not CalrotroAccessService service || _downloads is null) return null;
        // Cleanup runs before the check, whatever its result.
        LauncherUpdater.Cleanup(installRoot);
        LauncherUpdate update = await LauncherUpdater.CheckAsync(_downloads, service.BaseUrl,
            ReleaseInstaller.CurrentPlatform, LauncherVersion, _trust, _lifetime.Token);
        if (update is null) return null;
        // Everything is staged under ".update" in the install root. Version 2.1.0 downloads to
        // ".update/2.1.0.archive" and unpacks to ".update/2.1.0".
        string staging = Path.Combine(installRoot, ".update");
        string archive = Path.Combine(staging, update.Version + ".archive");
        string unpacked = Path.Combine(staging, update.Version);
        // No try here: failures in checking, downloading or extracting reach the caller.
        await LauncherUpdater.DownloadAsync(_downloads, service.BaseUrl, update, archive, null, _lifetime.Token);
        LauncherUpdater.Extract(archive, unpacked);
        // Only the unpacked folder is kept; its path is returned with the update.
        File.Delete(archive);
        return (update, unpacked);
    }

    /// <summary>The full-window update gate, hidden until an update needs it.</summary>
    private void BuildUpdateGate()
    {
        // Built hidden; ShowGate makes it visible.
        _gate = new PanelContainer { Visible = false };
        _gate.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _gate.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = new Color("121212") });
        // The gate covers the whole window, so it also carries the window drag.
        _gate.GuiInput += input =>
        {
            if (input is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
                DisplayServer.WindowStartDrag();
        };
        // Pass lets presses on the centred content reach the gate too, so dragging works over the
        // text as well.
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Pass };
        _gate.AddChild(center);
        var column = new VBoxContainer { CustomMinimumSize = new Vector2(420, 0), MouseFilter = MouseFilterEnum.Pass };
        center.AddChild(column);
        column.AddThemeConstantOverride("separation", 14);
        var title = new Label { Text = "ObmeLio", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 26);
        column.AddChild(title);
        _gateText = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _gateText.AddThemeColorOverride("font_color", LauncherTheme.Muted);
        column.AddChild(_gateText);
        _gateBar = new ProgressBar { MaxValue = 100, ShowPercentage = false, CustomMinimumSize = new Vector2(0, 6) };
        column.AddChild(_gateBar);
        _gateButton = new Button
        {
            Text = "Download ObmeLio",
            Visible = false,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter
        };
        // Opens the link set by ShowGateDownload; without one, a press does nothing.
        _gateButton.Pressed += () =>
        {
            if (_gateLink is not null) OS.ShellOpen(_gateLink);
        };
        column.AddChild(_gateButton);
        // Added as the last child, so it draws over the children added before it.
        AddChild(_gate);
    }

    /// <summary>
    /// Each call hides the download button; the bar shows only when a percent is given.
    /// </summary>
    private void ShowGate(string text, double? percent = null)
    {
        _gate.Visible = true;
        _gateText.Text = text;
        _gateButton.Visible = false;
        _gateBar.Visible = percent.HasValue;
        _gateBar.Value = percent ?? 0;
    }

    private void ShowGateDownload(string text, string link)
    {
        ShowGate(text, null);
        // The link is also kept in _updateLink.
        _gateLink = _updateLink = link;
        _gateButton.Visible = true;
    }
}
