/*
 * Builds the launcher's whole control tree in code and wires the menus and dialogs that hang off
 * it. Build lays out a body with a fixed-width side panel (title, badges, product list, footer)
 * and an expanding detail side (backdrop, scrims, product details, status and action rows), then
 * adds a top-right window-control panel over it. Both halves start window drags through Draggable,
 * and LinkButton styles the text-only buttons. ShowSettings and SettingsChosen run the gear menu:
 * the menu's item index decides whether the redeem dialog opens or SignInPressed runs to sign out.
 */
using System.Collections.Generic;
using Godot;
using ObmeLio.UI;

/// <summary>
/// The launcher-managed window. It carries no window chrome of its own: the
/// panel itself is the drag surface, and the resize edges span the whole
/// window, so the launcher owns its look rather than borrowing the desktop's.
/// Every control is built in code.
/// </summary>
public partial class Main : Control
{
    /// <summary>
    /// Creation order matters: in Godot, later siblings draw on top and get mouse input first, so
    /// the dialogs, the top-right panel and the resize edges are added after the body they sit
    /// over.
    /// </summary>
    void Build()
    {
        // A body carries the backdrop to the panel's edge.
        HBoxContainer body = new();
        // The body fills this control, and its zero separation leaves no gap between the side
        // panel and the detail side, so the backdrop reaches the panel's edge.
        body.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        body.AddThemeConstantOverride("separation", 0);
        AddChild(body);

        // The side panel is at least 280 px wide; the detail side's ExpandFill takes whatever
        // width is left.
        PanelContainer panel = new()
        {
            CustomMinimumSize = new Vector2(280, 0),
        };
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color("121212"),
            ContentMarginLeft = 24,
            ContentMarginRight = 24,
            ContentMarginTop = 24,
            ContentMarginBottom = 24,
        });
        body.AddChild(panel);

        VBoxContainer side = new();
        panel.AddChild(side);

        // The panel is the title surface: dragging it moves the window,
        // like the frame it replaces.
        Draggable(panel);
        // Pass lets presses on the column's empty space reach the panel, whose GuiInput handler
        // starts the window drag.
        side.MouseFilter = MouseFilterEnum.Pass;

        // The title with the launcher's version beside it, then the tier badge.
        HBoxContainer head = new() { MouseFilter = MouseFilterEnum.Pass };
        head.AddThemeConstantOverride("separation", 8);
        side.AddChild(head);
        Label title = Muted("Calrotro Projects");
        title.AddThemeFontOverride("font", LauncherTheme.Title);
        head.AddChild(title);
        // The special value "dev" is shown as is; any other version string gets a "v" prefix.
        Label version = Muted(LauncherVersion == "dev" ? "dev" : "v" + LauncherVersion);
        version.AddThemeFontSizeOverride("font_size", 12);
        version.VerticalAlignment = VerticalAlignment.Bottom;
        // Bottom alignment plus ShrinkEnd sets the smaller version text on the title's lower edge
        // instead of centring it in the taller row.
        version.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        version.CustomMinimumSize = new Vector2(0, 0);
        head.AddChild(version);
        _tierBadge = new TierBadge();
        side.AddChild(_tierBadge);
        _joinBadge = new TierBadge();
        _joinBadge.ShowLink("Join for Access", new Color("ff6b5e"),
            "Become a member on Patreon (patreon.com/examplecreator) to unlock projects.");
        _joinBadge.Pressed += () => OS.ShellOpen(PatreonPage);
        // The join badge starts hidden; nothing in this method shows it.
        _joinBadge.Visible = false;
        side.AddChild(_joinBadge);
        side.AddChild(new HSeparator());

        // The product list; entries are built from the catalog.
        _products = new VBoxContainer();
        side.AddChild(_products);

        // This spacer soaks up spare height so the footer sits at the bottom; Pass keeps drags on
        // it working.
        side.AddChild(new Control
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Pass,
        });

        // Account links and settings; redeem is disabled while signed out.
        HBoxContainer footer = new();
        footer.AddThemeConstantOverride("separation", 8);
        side.AddChild(footer);
        // The chained assignment stores the button in the field and in a local, and the Pressed
        // lambda passes that local to ShowSettings as the control the menu opens from.
        var settings = _settingsButton = new WindowButton(WindowButton.Kind.Settings);
        footer.AddChild(settings);
        settings.Pressed += () => ShowSettings(settings);
        _signIn = new Button();
        _signIn.Pressed += SignInPressed;
        footer.AddChild(_signIn);
        // Sets the button's starting text now, since the account may already be signed in when the
        // window is built.
        UpdateSignInButton();

        _redeemCode = new LineEdit
        {
            PlaceholderText = "Code or link",
            MaxLength = 300,
            CustomMinimumSize = new Vector2(360, 0),
        };
        _redeemDialog = new ConfirmationDialog { Title = "Redeem code", OkButtonText = "Redeem" };
        _redeemDialog.AddChild(_redeemCode);
        _redeemDialog.Confirmed += Redeem;
        // Pressing Enter in the field hides the dialog and calls Redeem, the same result as
        // pressing the Redeem button.
        _redeemCode.TextSubmitted += _ => { _redeemDialog.Hide(); Redeem(); };
        AddChild(_redeemDialog);

        _agreementText = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        // Disabling horizontal scrolling makes the label wrap to the scroll width, so long
        // agreement text scrolls only vertically inside the 560 by 330 minimum area.
        _agreementScroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(560, 330),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _agreementScroll.AddChild(_agreementText);
        _agreementDialog = new ConfirmationDialog
        {
            Title = "Calrotro Access Agreement",
            OkButtonText = "Accept",
            CancelButtonText = "Not Now",
        };
        _agreementDialog.AddChild(_agreementScroll);
        _agreementDialog.Confirmed += () => AcceptAgreement();
        AddChild(_agreementDialog);

        // Detail side: the selected product's backdrop behind its details.
        Control detailSide = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipContents = true };
        body.AddChild(detailSide);
        Draggable(detailSide);
        // IgnoreSize keeps the image's pixel size from setting a minimum size, and
        // KeepAspectCovered fills the whole area, cropping whatever overflows.
        _backdrop = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        detailSide.AddChild(_backdrop);
        // A flat scrim sits over the art so details read uniformly against it.
        _backdropShade = new ColorRect
        {
            Color = ProductArt.Shade,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        _backdropShade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        detailSide.AddChild(_backdropShade);
        // A left-edge scrim keeps the copy above readable whatever the art
        // behind it is doing.
        TextureRect scrim = new()
        {
            Texture = new GradientTexture2D
            {
                Width = 32, Height = 4,
                Gradient = new Gradient
                {
                    Colors = new[] { new Color(0, 0, 0, 0.55f), new Color(0, 0, 0, 0) },
                    Offsets = new[] { 0f, 1f },
                },
            },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        scrim.SetAnchorsAndOffsetsPreset(LayoutPreset.LeftWide);
        scrim.OffsetRight = 28;
        detailSide.AddChild(scrim);
        // The details sit inside an even margin on every side.
        MarginContainer overlay = new() { MouseFilter = MouseFilterEnum.Pass };
        overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Sets margin_left, margin_right, margin_top and margin_bottom to 28 each.
        foreach (string side2 in new[] { "left", "right", "top", "bottom" })
        {
            overlay.AddThemeConstantOverride("margin_" + side2, 28);
        }
        detailSide.AddChild(overlay);
        _detail = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
        _detail.AddThemeConstantOverride("separation", 18);
        overlay.AddChild(_detail);
        // The cover is hidden at first; when shown it is at least 190 px tall and is cropped to
        // that box.
        _cover = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            CustomMinimumSize = new Vector2(0, 190),
            ClipContents = true,
            Visible = false,
            MouseFilter = MouseFilterEnum.Pass,
        };
        _detail.AddChild(_cover);

        HBoxContainer nameRow = new() { MouseFilter = MouseFilterEnum.Pass };
        nameRow.AddThemeConstantOverride("separation", 12);
        _detail.AddChild(nameRow);
        _nameIcon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(34, 34),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            Visible = false,
            MouseFilter = MouseFilterEnum.Pass,
        };
        nameRow.AddChild(_nameIcon);
        _name = new Label();
        _name.AddThemeFontSizeOverride("font_size", 30);
        _name.AddThemeFontOverride("font", LauncherTheme.Title);
        nameRow.AddChild(_name);
        _description = Muted("");
        _description.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _detail.AddChild(_description);

        // Availability sits beside the install details, not inside them.
        _availabilityRule = new HSeparator();
        _detail.AddChild(_availabilityRule);
        _availability = Muted("");
        _detail.AddChild(_availability);

        // This spacer takes the spare height in the detail column, pushing the actions block to
        // the bottom.
        _detail.AddChild(new Control
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Pass,
        });

        VBoxContainer actions = new() { MouseFilter = MouseFilterEnum.Pass };
        actions.AddThemeConstantOverride("separation", 10);
        _detail.AddChild(actions);

        // Status, transfer, location, and progress stack tightly above the
        // action row.
        VBoxContainer statusStack = new() { MouseFilter = MouseFilterEnum.Pass };
        statusStack.AddThemeConstantOverride("separation", 2);
        actions.AddChild(statusStack);
        _status = new Label
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Pass,
            Visible = false,
        };
        statusStack.AddChild(_status);
        _transfer = new TransferLine();
        statusStack.AddChild(_transfer);

        // The row holds the folder button, then the Move and Uninstall links, then the path label;
        // the links and their container all start hidden.
        _locationRow = new HBoxContainer { Visible = false, MouseFilter = MouseFilterEnum.Pass };
        _locationRow.AddThemeConstantOverride("separation", 6);
        _locationButton = new WindowButton(WindowButton.Kind.Folder);
        _locationButton.Pressed += LocationPressed;
        _locationRow.AddChild(_locationButton);
        _installedActions = new HBoxContainer { Visible = false, MouseFilter = MouseFilterEnum.Pass };
        _installedActions.AddThemeConstantOverride("separation", 16);
        _locationRow.AddChild(_installedActions);
        _moveButton = LinkButton("Move");
        _moveButton.Visible = false;
        _moveButton.Pressed += MovePressed;
        _installedActions.AddChild(_moveButton);
        _uninstallButton = LinkButton("Uninstall");
        _uninstallButton.Visible = false;
        _uninstallButton.Pressed += UninstallPressed;
        _installedActions.AddChild(_uninstallButton);
        // ClipText cuts off long paths instead of letting them widen the row and the window.
        _location = new Label
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
            MouseFilter = MouseFilterEnum.Pass,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _locationRow.AddChild(_location);
        // One dialog serves every confirmation: on confirm it calls whatever _confirmed holds at
        // that moment, and does nothing if that is null.
        _confirm = new ConfirmationDialog { Title = "Confirm" };
        _confirm.Confirmed += () => _confirmed?.Invoke();
        AddChild(_confirm);
        statusStack.AddChild(_locationRow);
        _space = new Label { Visible = false };
        statusStack.AddChild(_space);
        // OpenDir with Filesystem access picks a directory anywhere on disk, through the system's
        // native dialog where one exists.
        _locationDialog = new FileDialog
        {
            FileMode = FileDialog.FileModeEnum.OpenDir,
            Access = FileDialog.AccessEnum.Filesystem,
            UseNativeDialog = true,
            Title = "Choose Install Location",
        };
        _locationDialog.DirSelected += LocationChosen;
        AddChild(_locationDialog);
        // The bar runs from 0 to 100, is 6 px tall and has no percentage text.
        _progress = new ProgressBar
        {
            Visible = false,
            MaxValue = 100,
            CustomMinimumSize = new Vector2(0, 6),
            ShowPercentage = false,
        };
        statusStack.AddChild(_progress);
        // A flow container wraps the buttons onto a new line when the detail side is too narrow
        // for one row.
        HFlowContainer row = new() { MouseFilter = MouseFilterEnum.Pass };
        actions.AddChild(row);
        row.AddThemeConstantOverride("h_separation", 12);
        row.AddThemeConstantOverride("v_separation", 8);
        _download = new Button { Text = "Install", Disabled = true };
        row.AddChild(_download);
        _download.Pressed += ActionPressed;
        _requirement = new TierBadge(false) { Visible = false };
        row.AddChild(_requirement);
        _cancelDownload = LinkButton("Cancel download");
        _cancelDownload.Visible = false;
        _cancelDownload.Pressed += CancelDownloadPressed;
        row.AddChild(_cancelDownload);
        _offers = new VersionSelect
        {
            Visible = false,
            TooltipText = "Choose the version to install.",
            CustomMinimumSize = new Vector2(340, 0),
        };
        // A version pick re-runs UpdateAction so the action button matches the chosen offer.
        _offers.ItemSelected += _ => UpdateAction();
        row.AddChild(_offers);
        _refresh = new Button { Text = "Check for updates", Flat = true, Visible = false };
        row.AddChild(_refresh);
        _refresh.Pressed += Refresh;
        PanelContainer notice = new();
        // A translucent rounded panel in the top-right corner holds the
        // launcher update and the window controls.
        notice.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.07f, 0.07f, 0.88f),
            ContentMarginLeft = 4, ContentMarginRight = 4,
            ContentMarginTop = 4, ContentMarginBottom = 4,
            CornerRadiusBottomLeft = 6, CornerRadiusTopLeft = 6,
            CornerRadiusBottomRight = 6, CornerRadiusTopRight = 6,
        });
        // The panel is anchored top-right and grows left and down, so its right edge sits 36 px in
        // from the window's right edge and its top 36 px down, and extra width extends leftward.
        notice.SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight);
        notice.GrowHorizontal = Control.GrowDirection.Begin;
        notice.GrowVertical = Control.GrowDirection.End;
        notice.OffsetLeft = -36;
        notice.OffsetRight = -36;
        notice.OffsetTop = 36;
        notice.OffsetBottom = 36;
        HBoxContainer noticeRow = new();
        noticeRow.AddThemeConstantOverride("separation", 4);
        notice.AddChild(noticeRow);
        // Starts hidden; nothing in this method shows it.
        _launcherUpdate = new Button { Text = "Restart to Update", Visible = false };
        _launcherUpdate.Pressed += LauncherUpdatePressed;
        noticeRow.AddChild(_launcherUpdate);
        var minimize = new WindowButton(WindowButton.Kind.Minimize);
        minimize.Pressed += () => GetWindow().Mode = Window.ModeEnum.Minimized;
        noticeRow.AddChild(minimize);
        var close = new WindowButton(WindowButton.Kind.Close);
        close.Pressed += () => GetTree().Quit();
        noticeRow.AddChild(close);

        // Adding the notice after BuildUpdateGate draws the window controls above anything that
        // method adds, and the resize edges come last so they sit on top of everything.
        BuildUpdateGate();
        AddChild(notice);
        AddResizeEdges();
    }

    // A text-style button: accent on hover, plain text otherwise.
    static Button LinkButton(string text)
    {
        Button button = new() { Text = text, Flat = true, MouseDefaultCursorShape = CursorShape.PointingHand };
        StyleBox none = new StyleBoxEmpty
        {
            ContentMarginTop = 4,
            ContentMarginBottom = 4,
        };
        // Hover and press tint the words; they do not fill a grey rectangle
        // behind them. Flat is on, but the theme still holds default boxes
        // and that default's fill is exactly the artifact this removes.
        foreach (string state in new[] { "normal", "hover", "pressed", "disabled", "focus", "hover_pressed" })
        {
            button.AddThemeStyleboxOverride(state, none);
        }
        // With the boxes gone, hover and press show only as the Accent text colour.
        button.AddThemeColorOverride("font_hover_color", LauncherTheme.Accent);
        button.AddThemeColorOverride("font_pressed_color", LauncherTheme.Accent);
        return button;
    }

    // Makes a panel draggable via the window manager, like a title bar.
    static void Draggable(Control panel)
    {
        panel.MouseFilter = MouseFilterEnum.Stop;
        panel.GuiInput += e =>
        {
            if (e is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left && mouse.Pressed)
            {
                DisplayServer.WindowStartDrag();
            }
        };
    }

    // The settings menu: redeem and account actions.
    void ShowSettings(Control gear)
    {
        if (_settingsOpen != null)
        {
            _settingsOpen.Close();
            return;
        }
        // Redeem needs an account that is signed in with no sign-in attempt still pending.
        bool canRedeem = _signInCancel == null && _service.Status.SignedIn;
        // Item positions are the ids SettingsChosen gets: 0 is Redeem, shown but disabled with a
        // hint when it cannot be used, and 1 is Sign out, which appears only when redeeming is
        // allowed.
        List<BlurMenu.Item> items = new()
        {
            new("Redeem code", canRedeem,
                canRedeem ? "Enter an invitation code or paste a link you were given." : "Sign in first."),
        };
        if (canRedeem)
        {
            items.Add(new("Sign out", true, ""));
        }
        // The close callback clears _settingsOpen, so the next gear press opens a fresh menu.
        _settingsOpen = BlurMenu.Open(gear, items, index => SettingsChosen(index),
            -1, () => _settingsOpen = null);
    }

    /// <summary>
    /// Id 1 signs out through SignInPressed, but only if the account is still signed in when the
    /// choice arrives; id 0 opens the redeem dialog, and any other id is ignored.
    /// </summary>
    void SettingsChosen(long id)
    {
        if (id == 1)
        {
            if (_service.Status.SignedIn) SignInPressed();
            return;
        }
        if (id != 0) return;
        // The field is cleared and focused so each redeem starts empty, and a height of 0 lets the
        // 420 px wide dialog size its height to its content.
        _redeemCode.Text = "";
        _redeemDialog.PopupCentered(new Vector2I(420, 0));
        _redeemCode.GrabFocus();
    }
}
