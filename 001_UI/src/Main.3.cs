/*
 * Drives the launcher's product panel: invisible borders that resize the frameless window, loading
 * the catalog into a list of product rows, and filling the detail pane, version picker, install
 * location and main action button for the chosen product. Select sets _current and _visibleOffers,
 * then UpdateAction rebuilds the offer labels, the location row and the button from the
 * installer's installed and paused-download state. Most handlers call UpdateAction again after
 * they change something. A non-null _installCancel or _moveCancel marks a download or move under
 * way, and most controls lock or change while it runs. Generation counters make sure a late async
 * result cannot overwrite a newer one.
 */
using Godot;
using ObmeLio.Core;
using ObmeLio.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

public partial class Main : Control
{
    // A frameless window has no edges to drag or clicks to resize from. Invisible controls at the borders
    // ask the window server to do it, as native windows do: the server draws the size cursor and owns the
    // drag across monitors with different DPI. Only while Maximize is off, since a maximized window has nowhere to grow.
    void AddResizeEdges()
    {
        // Builds one border control from anchors (fractions of the parent, 0 to 1) and pixel
        // offsets from those anchors, then adds it as a child of Main. A left press in windowed
        // mode hands the drag to the display server through WindowStartResize on window id 0.
        // Minimized and fullscreen windows are skipped along with maximized ones, because the
        // check is for Windowed mode only.
        void Handle(DisplayServer.WindowResizeEdge which, Control.CursorShape cursor, float left, float top, float right, float bottom, Vector2 offsetsFrom, Vector2 offsetsTo)
        {
            var edge = new Control { MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = cursor };
            edge.AnchorLeft = left; edge.AnchorTop = top; edge.AnchorRight = right; edge.AnchorBottom = bottom;
            edge.OffsetLeft = offsetsFrom.X; edge.OffsetTop = offsetsFrom.Y; edge.OffsetRight = offsetsTo.X; edge.OffsetBottom = offsetsTo.Y;
            edge.GuiInput += e =>
            {
                if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true }
                    && GetWindow().Mode == Window.ModeEnum.Windowed)
                    DisplayServer.WindowStartResize(which, 0);
            };
            AddChild(edge);
        }
        // e is the border thickness in pixels. For Top, anchors 0,0,1,0 with offsets (6,0) to
        // (-6,6) give a strip 6 px tall across the full width less 6 px at each end. That gap
        // leaves the corners to the 6×6 corner squares, so the edge and corner handles never
        // overlap.
        const float e = 6;
        Handle(DisplayServer.WindowResizeEdge.Top, Control.CursorShape.Vsize, 0, 0, 1, 0, new(e, 0), new(-e, e));
        Handle(DisplayServer.WindowResizeEdge.Bottom, Control.CursorShape.Vsize, 0, 1, 1, 1, new(e, -e), new(-e, 0));
        Handle(DisplayServer.WindowResizeEdge.Left, Control.CursorShape.Hsize, 0, 0, 0, 1, new(0, e), new(e, -e));
        Handle(DisplayServer.WindowResizeEdge.Right, Control.CursorShape.Hsize, 1, 0, 1, 1, new(-e, e), new(0, -e));
        Handle(DisplayServer.WindowResizeEdge.TopLeft, Control.CursorShape.Fdiagsize, 0, 0, 0, 0, new(0, 0), new(e, e));
        Handle(DisplayServer.WindowResizeEdge.BottomRight, Control.CursorShape.Fdiagsize, 1, 1, 1, 1, new(-e, -e), new(0, 0));
        Handle(DisplayServer.WindowResizeEdge.TopRight, Control.CursorShape.Bdiagsize, 1, 0, 1, 0, new(-e, 0), new(0, e));
        Handle(DisplayServer.WindowResizeEdge.BottomLeft, Control.CursorShape.Bdiagsize, 0, 1, 0, 1, new(0, -e), new(e, 0));
    }

    /// <summary>
    /// Setting a new message kills the running fade, so its hold timer restarts at full opacity.
    /// The message is held 8 s while a download or move runs, otherwise 2.5 s, then fades its alpha
    /// over 0.8 s and hides. An empty string hides the label at once. Outside the tree no tween is
    /// made, so the text stays up.
    /// </summary>
    string Status
    {
        get => _status.Text;
        set
        {
            _status.Text = value;
            // Confirmations clear themselves.
            _statusFade?.Kill();
            _status.Modulate = Colors.White;
            _status.Visible = value.Length > 0;
            if (value.Length == 0 || !IsInsideTree()) return;
            _statusFade = CreateTween();
            _statusFade.TweenInterval(_installCancel != null || _moveCancel != null ? 8 : 2.5);
            _statusFade.TweenProperty(_status, "modulate:a", 0.0, 0.8);
            _statusFade.TweenCallback(Callable.From(() => _status.Visible = false));
        }
    }

    // The installer names platforms in the downloads region's vocabulary; the launcher lists read better as OS names.
    static string PlatformName(string platform) => platform switch
    {
        "windows-x64" => "Windows",
        "linux-x64" => "Linux",
        "macos-universal" => "macOS",
        _ => platform
    };

    /// <summary>
    /// Builds a plain label drawn in the theme's muted colour.
    /// </summary>
    static Label Muted(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeColorOverride("font_color", LauncherTheme.Muted);
        return label;
    }

    /// <summary>
    /// Each call takes a new generation number. If another load starts while this one awaits, the
    /// older result is dropped at the generation check. Cancellation ends quietly. Any other
    /// failure falls back to the catalog from a fresh UnconfiguredAccessService, so the list is
    /// still filled.
    /// </summary>
    async Task LoadCatalog()
    {
        int generation = ++_catalogGeneration;
        CatalogSnapshot snapshot;
        try { snapshot = await _service.GetCatalogAsync(_lifetime.Token); }
        catch (OperationCanceledException) { return; }
        catch (Exception)
        {
            snapshot = await new UnconfiguredAccessService().GetCatalogAsync(_lifetime.Token);
        }
        if (generation != _catalogGeneration) return;
        _catalog = snapshot;
        SyncMembership(snapshot.Source == CatalogSource.Online, TimeSpan.FromHours(1));
        _tierBadge.Show(_service.Status.SignedIn ? snapshot.Account?.Role : null, snapshot.Account?.Tier);
        _joinBadge.Visible = !_service.Status.SignedIn;
        _refresh.Visible = ShowRefresh();
        // RemoveChild detaches old rows at once. QueueFree alone would leave them in the container
        // beside the new rows until the frame ends.
        foreach (var old in _products.GetChildren()) { _products.RemoveChild(old); old.QueueFree(); }
        _rows.Clear();
        foreach (var product in snapshot.Products)
        {
            var row = new Button { Text = product.Name, Alignment = HorizontalAlignment.Left, ToggleMode = true };
            if (product.Access != ProductAccess.Available) row.AddThemeColorOverride("font_color", LauncherTheme.Muted);
            row.Pressed += () => Select(product);
            _products.AddChild(row);
            _rows.Add(product.Id, row);
            // The icon scales with the text height by default, which dwarfs the name; keep it small beside the text.
            row.AddThemeConstantOverride("icon_max_width", 22);
            row.AddThemeConstantOverride("h_separation", 10);
            // The icon arrives through a callback, so the row is already in the list and shows its
            // name first.
            if (product.Icon is { } icon) ShowIcon(icon, texture => row.Icon = texture);
        }
        // Online catalogs show no status text, unless the launcher is running against the local
        // test service.
        Status = snapshot.Source switch
        {
            CatalogSource.Cached => "Offline",
            CatalogSource.Bootstrap => "Not connected",
            _ => _localTest ? "Local test service" : ""
        };
        UpdateSignInButton();
        // Keeps the previously selected product if it is still listed, otherwise takes the first
        // one. An empty catalog hides the detail pane and selects nothing.
        var selected = snapshot.Products.FirstOrDefault(p => p.Id == _selected) ?? snapshot.Products.FirstOrDefault();
        _detail.Visible = selected != null;
        if (selected != null) Select(selected);
        if (_service.Status.SignedIn)
        {
            // Only the first product that needs terms is offered the agreement, and only when
            // signed in.
            var plan = snapshot.Products.FirstOrDefault(p => p.Access == ProductAccess.TermsRequired);
            if (plan != null) OfferAgreement(plan.Id, false);
        }
    }

    /// <summary>
    /// Selecting a product refreshes the whole detail pane. The icon callback compares its captured
    /// generation, so an icon that loads after the user has moved to another product is discarded.
    /// Rows are toggled with SetPressedNoSignal, so marking them does not fire Pressed and re-enter
    /// Select.
    /// </summary>
    void Select(Product product)
    {
        _selected = product.Id;
        _name.Text = product.Name;
        var iconGeneration = ++_iconGeneration;
        _nameIcon.Visible = false; _nameIcon.Texture = null;
        if (product.Icon is { } icon)
            ShowIcon(icon, texture => { if (iconGeneration == _iconGeneration) { _nameIcon.Texture = texture; _nameIcon.Visible = true; } });
        _description.Text = string.IsNullOrEmpty(product.Description) ? product.Summary : product.Description;
        foreach (var row in _rows) row.Value.SetPressedNoSignal(row.Key == product.Id);
        // Holders collapse to nothing: the badge already says they have it, so 'Active for your account' is noise.
        _availability.Text = AccessText(product);
        // Downloads that can't be yours aren't errors, but the badge alone leaves the buyer to guess until Download says so.
        bool restricted = product.RequiredTier != null && product.Access is ProductAccess.SignInRequired or ProductAccess.Unavailable;
        // The availability line is hidden for Available products. It is also hidden for
        // Unavailable products with a RequiredTier, where the requirement panel says it instead.
        // For example, Unavailable with a tier set shows only the requirement, while
        // SignInRequired with a tier shows both.
        _availability.Visible = _availabilityRule.Visible = product.Access != ProductAccess.Available && !(restricted && product.Access == ProductAccess.Unavailable);
        if (product.Access == ProductAccess.SignInRequired && product.RequiredTier != null)
            _availability.Text = "Sign in to check access";
        if (restricted)
            _requirement.ShowRequirement(product.RequiredTier);
        else
            _requirement.Visible = false;
        _current = product;
        // Read before _visibleOffers is replaced, so this is the release picked under the old
        // list. Reselecting the same product after a catalog reload keeps that pick.
        var previous = SelectedOffer?.ReleaseId;
        // Versions is used over Releases, and null for both gives an empty list. Only offers for
        // the running platform are kept, ordered stable, then preview, then any other channel. The
        // captured index keeps catalog order within each channel.
        _visibleOffers = [.. (product.Versions ?? product.Releases ?? [])
            .Where(o => o.Platform == ReleaseInstaller.CurrentPlatform)
            .Select((o, i) => (o, i))
            .OrderBy(x => x.o.Channel == "stable" ? 0 : x.o.Channel == "preview" ? 1 : 2)
            .ThenBy(x => x.i)
            .Select(x => x.o)];
        _offers.Clear();
        // Items start blank. LabelOffers, reached through UpdateAction, writes their text.
        foreach (var offer in _visibleOffers) _offers.AddItem("");
        var kept = Array.FindIndex(_visibleOffers, o => o.ReleaseId == previous);
        var currentChoice = Array.FindIndex(_visibleOffers, o => o.Current);
        // Picks the old release if it is still present, else the first Current offer. If there is
        // none, FindIndex returns -1 and Math.Max turns that into index 0.
        if (_visibleOffers.Length > 0) _offers.Select(kept >= 0 ? kept : Math.Max(0, currentChoice));
        UpdateAction();
        ShowCover(product);
        ShowBackdrop(product);
    }

    /// <summary>
    /// Gathers every installed series of the product (OfType drops series with no record), then
    /// prefers the exact release, then the same series, then any install. So an offer for a series
    /// not installed can still return another series' install, and UpdateAction then reads it as
    /// Update.
    /// </summary>
    InstalledRelease InstalledFor(string product, ReleaseOffer offer)
    {
        if (_installer == null) return null;
        var installed = _installer.InstalledSeries(product)
            .Select(s => _installer.Installed(product, s)).OfType<InstalledRelease>().ToList();
        return installed.FirstOrDefault(i => i.Release == offer.ReleaseId)
            ?? installed.FirstOrDefault(i => i.Series == offer.Series)
            ?? installed.FirstOrDefault();
    }

    /// <summary>
    /// Clamp keeps the index in range when the picker reports -1 or an index past the list.
    /// </summary>
    ReleaseOffer SelectedOffer => _visibleOffers.Length == 0 ? null
        : _visibleOffers[Math.Clamp(_offers.Selected, 0, _visibleOffers.Length - 1)];

    /// <summary>
    /// Example label: a preview offer 1.2 that is Current and fully present gives "1.2 · Windows
    /// (Preview, latest, installed)". A non-stable channel is capitalised from its first letter.
    /// </summary>
    void LabelOffers()
    {
        bool visible = _current?.Access == ProductAccess.Available && _visibleOffers.Length > 0;
        _offers.Visible = visible;
        // No picking a version mid-download or mid-move: the install folder and the downloaded bytes would follow the pick.
        _offers.Disabled = _installCancel != null || _moveCancel != null;
        if (!visible || _current == null) return;
        var seen = new HashSet<string>();
        for (int i = 0; i < _visibleOffers.Length; i++)
        {
            var offer = _visibleOffers[i];
            var tags = new List<string>();
            if (offer.Channel != "stable") tags.Add($"{char.ToUpperInvariant(offer.Channel[0])}{offer.Channel[1..]}");
            if (offer.Current && seen.Add(offer.Channel)) tags.Add("latest"); // One per channel: more is rail bloat.
            var installed = InstalledFor(_current.Id, offer);
            // Counts as installed only for the exact release, with at least one of its files still
            // present.
            if (installed?.Release == offer.ReleaseId && _installer.MissingFiles(_current.Id, installed) < installed.Files.Count)
                tags.Add("installed");
            _offers.SetItemText(i, $"{offer.Version}{(offer.Label is { } label ? " · " + label : "")} · {PlatformName(offer.Platform)}{(tags.Count > 0 ? $" ({string.Join(", ", tags)})" : "")}");
        }
    }

    /// <summary>
    /// Refresh hides when signed out, when a download or move runs, or when the selected offer's
    /// series has a paused download. Otherwise it shows.
    /// </summary>
    bool ShowRefresh()
    {
        if (!_service.Status.SignedIn || _installCancel != null || _moveCancel != null) return false;
        if (_current is { } product && SelectedOffer is { } offer)
            return _installer?.Pending(product.Id, offer.Series) == null;
        return true;
    }

    /// <summary>
    /// LabelOffers and UpdateLocation run first, and the space result is applied last so it can
    /// override any enabled state. Busy states return early. Then come terms, unavailability, a
    /// paused download of this exact release (Resume), and otherwise Install, Update, Launch or
    /// Repair.
    /// </summary>
    void UpdateAction()
    {
        LabelOffers();
        bool lacksSpace = UpdateLocation();
        _cancelDownload.Visible = false;
        LauncherTheme.Ready(_download, false);
        _refresh.Visible = ShowRefresh();
        if (_moveCancel != null)
        {
            _download.Text = "Moving";
            _download.Disabled = true;
            _download.TooltipText = "";
            return;
        }
        if (_installCancel != null)
        {
            _download.Text = "Pause";
            _download.Disabled = false;
            _download.TooltipText = "Pause the download. Resume continues from here, even after closing the launcher.";
            return;
        }
        var offer = SelectedOffer;
        var installed = offer == null || _current == null ? null : InstalledFor(_current.Id, offer);
        if (_current?.Access == ProductAccess.TermsRequired)
        {
            _download.Text = "Review Agreement";
            _download.Disabled = false;
            _download.TooltipText = "Read and accept the Calrotro Access Agreement to download and play.";
            return;
        }
        bool active = _current?.Access == ProductAccess.Available;
        if (!active || offer == null || _installer == null)
        {
            _download.Text = "Install";
            _download.Disabled = true;
            _download.TooltipText = !active ? "Not available for this account." : "No release available yet.";
            return;
        }
        _download.Disabled = false;
        var pending = _installer.Pending(_current.Id, offer.Series);
        _cancelDownload.Visible = pending != null;
        _cancelDownload.TooltipText = pending != null
            ? $"Stop the paused download of {pending.Version} and delete the {FormatSize(pending.Done)} downloaded so far."
            : "";
        if ((installed == null || installed.Release != offer.ReleaseId) && pending != null && pending.Release == offer.ReleaseId)
        {
            _download.Text = "Resume";
            _download.TooltipText = $"Continue downloading {offer.Version}: {FormatSize(pending.Done)} of {FormatSize(pending.Total)} done.";
        }
        else
        {
            // For the installed release with 3 files: 0 missing gives Launch, 3 missing gives
            // Install, and 1 missing gives Repair.
            int missing = installed != null && installed.Release == offer.ReleaseId ? _installer.MissingFiles(_current.Id, installed) : 0;
            _download.Text = installed == null ? "Install"
                : installed.Release != offer.ReleaseId ? "Update"
                : missing == 0 ? "Launch" : missing == installed.Files.Count ? "Install" : "Repair";
            _download.TooltipText = installed == null ? $"Download {FormatSize(offer.Bytes)}."
                : missing > 0 && missing == installed.Files.Count ? $"The files of {_current.Name} are no longer in its install folder. Install downloads them again."
                : missing > 0 ? $"{missing} file{(missing == 1 ? " is" : "s are")} missing or damaged. Repair downloads only {(missing == 1 ? "that one" : "those")}."
                : installed.Release == offer.ReleaseId ? "Version " + installed.Version
                : offer.Current ? $"Update {installed.Version} to {offer.Version}. Only changed files are downloaded."
                : $"Replace {installed.Version} with {offer.Version}. Only changed files are downloaded.";
        }
        if (lacksSpace)
        {
            _download.Disabled = true;
            _download.TooltipText = "Not enough free space. Free some up, or choose another install location.";
        }
        // The ready style goes only on an enabled Launch button.
        LauncherTheme.Ready(_download, _download.Text == "Launch" && !_download.Disabled);
    }

    /// <summary>
    /// Returning to the app re-checks the files, so changes made on disk while unfocused show up.
    /// This is skipped during a download or move.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationApplicationFocusIn && _installer != null && _current != null && _installCancel == null && _moveCancel == null)
            UpdateAction();
    }

    void CancelDownloadPressed()
    {
        // Does nothing while a download runs. If nothing is paused any more, it only refreshes the
        // button.
        if (_installer == null || _current is not { } product || SelectedOffer is not { } offer || _installCancel != null) return;
        var pending = _installer.Pending(product.Id, offer.Series);
        if (pending == null) { UpdateAction(); return; }
        _confirm.DialogText = $"Cancel the download of {product.Name} {pending.Version}?\n\nThe {FormatSize(pending.Done)} downloaded so far is deleted.";
        _confirm.OkButtonText = "Cancel Download";
        _confirm.CancelButtonText = "Keep";
        // The closure captures this product and offer, so confirming cancels that series even if
        // the selection changed while the dialog was open. Only IO and access errors are caught.
        _confirmed = () =>
        {
            try
            {
                _installer.CancelPending(product.Id, offer.Series);
                Status = "Download cancelled";
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
                Status = "Could not delete the downloaded files. Try again";
            }
            UpdateAction();
        };
        _confirm.PopupCentered(new Vector2I(460, 0));
    }

    /// <summary>
    /// Shows the install location, the folder actions and free space. It returns true only when the
    /// drive lacks room for the selected release.
    /// </summary>
    bool UpdateLocation()
    {
        var selected = SelectedOffer;
        _locationRow.Visible = _space.Visible = false;
        if (_installer == null || _current == null || _current.Access != ProductAccess.Available || selected == null)
            return false;
        _locationRow.Visible = true;
        var installed = InstalledFor(_current.Id, selected);
        var pending = _installer.Pending(_current.Id, selected.Series);
        // With nothing installed it shows the product's install root. Otherwise it shows the
        // directory of the installed series.
        string folder = installed == null ? _installer.InstallFolder(_current.Id) : _installer.InstallDirectory(_current.Id, installed.Series);
        _location.Visible = installed == null;
        _installedActions.Visible = installed != null;
        _location.Text = "Install to " + folder;
        _location.TooltipText = "";
        // 'Change' picks where the versions series go: it would do nothing here, so it disables until they don't exist yet.
        bool locked = installed == null && _installer.HasInstalls(_current.Id);
        bool busy = _installCancel != null || _moveCancel != null;
        _locationButton.Disabled = busy || locked;
        var series = _installer.InstalledSeries(_current.Id);
        _moveButton.Visible = series.Count > 0
            && (installed == null || _installer.MissingFiles(_current.Id, installed) != installed.Files.Count);
        _moveButton.Text = _moveCancel != null ? "Stop Moving" : "Move";
        // Precedence groups this as an active install, or, with no move running, a *.staging
        // folder under the product folder. Such a folder is read as a paused download. During a
        // move this is false, so Move stays usable as Stop Moving.
        bool staging = _installCancel != null || _moveCancel == null && Directory.Exists(_installer.InstallFolder(_current.Id))
            && Directory.EnumerateDirectories(_installer.InstallFolder(_current.Id), "*.staging").Any();
        _moveButton.Disabled = staging;
        _moveButton.TooltipText = _moveButton.Disabled && _installCancel == null ? "A download is paused. Finish it before moving."
            : series.Count > 1 ? $"Move all installed versions of {_current.Name} ({string.Join(", ", series)}) to another folder."
            : "Move " + _current.Name + " to another folder or drive.";
        _uninstallButton.Visible = installed != null;
        _uninstallButton.Disabled = busy;
        _uninstallButton.TooltipText = $"Remove {_current.Name} {installed?.Series} from this computer.";
        _locationButton.TooltipText = installed != null ? "Open the install folder."
            : pending != null ? "A download is paused in this location. Finish it to install here."
            : locked ? "Other versions of " + _current.Name + " are installed here, so this one installs beside them."
            : "Choose where to install " + _current.Name + ".";
        // A paused download of this release needs its remaining bytes: Total 500 MB with 200 MB
        // done needs 300 MB, and never less than 0. A fresh install needs the offer's full size.
        // Otherwise nothing is needed.
        long needed = installed != null && pending == null ? 0
            : pending is { } p && p.Release == selected.ReleaseId ? Math.Max(0, p.Total - p.Done)
            : installed == null ? selected.Bytes : 0;
        // When free space can't be read, the space line stays hidden and nothing is blocked.
        if (ReleaseInstaller.FreeSpace(folder) is not { } have) return false;
        // Never short for the release that is already installed.
        var short_ = needed > have && installed?.Release != selected.ReleaseId;
        _space.Visible = installed == null || short_;
        _space.Text = short_ ? $"Not enough free space: {FormatSize(needed)} needed, {FormatSize(have)} free on this drive"
            : needed > 0 ? FormatSize(have) + " free · " + FormatSize(needed) + " needed" : FormatSize(have) + " free";
        _space.AddThemeColorOverride("font_color", short_ ? Warning : LauncherTheme.Text);
        return short_;
    }

    void LocationPressed()
    {
        if (_installer == null || _current == null || SelectedOffer is not { } offer) return;
        // An installed release's folder is where uninstall and verify look: it's fixed, shown rather than picked.
        if (InstalledFor(_current.Id, offer) is { } installed)
        {
            OS.ShellOpen(_installer.InstallDirectory(_current.Id, installed.Series));
            return;
        }
        // _choosingMove tells the shared folder dialog's handler that this pick is an install
        // location, not a move target.
        _choosingMove = false;
        _locationDialog.Title = "Choose Install Location";
        _locationDialog.CurrentDir = DialogStart(_current.Id);
        _locationDialog.PopupCentered(new Vector2I(720, 480));
    }

    void MovePressed()
    {
        // A second click stops a move that's under way.
        if (_moveCancel != null) { _moveCancel.Cancel(); _moveButton.Disabled = true; Status = "Stopping"; return; }
        if (_installer == null || _current == null) return;
        // The same dialog serves moves. This flag makes its result mean a destination for the
        // installed series.
        _choosingMove = true;
        _locationDialog.Title = "Move " + _current.Name + " To";
        _locationDialog.CurrentDir = DialogStart(_current.Id);
        _locationDialog.PopupCentered(new Vector2I(720, 480));
    }

    string DialogStart(string product)
    {
        // Open where the product already lives: an upgrade belongs beside the release it is upgrading.
        var start = Path.GetDirectoryName(_installer.InstallFolder(product)) ?? "";
        // Walks up the parent folders until one exists. If none does, GetDirectoryName eventually
        // returns null at the root and the empty string is returned.
        while (start.Length > 0 && !Directory.Exists(start))
            start = Path.GetDirectoryName(start) ?? "";
        return start;
    }
}
