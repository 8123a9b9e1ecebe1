using System;
using Godot;

namespace ObmeLio.UI;

/// <summary>A gemstone tier badge for the header's account block. It reflects what the sign-in says today; the
/// real supporter levels are a later drop. A standalone script rather than a scene: an agent can't reliably
/// author .tscn, and this is small enough that the code says exactly what it does.</summary>
public partial class TierBadge : PanelContainer
{
    /// <summary>A gemstone cut: a table on a girdle with a point below, lit from the top-left.</summary>
    private partial class Gem : Control
    {
        private Color _colour = Colors.White;

        public Color Colour
        {
            get => _colour;
            // Queues a redraw so a colour change shows at once.
            set { _colour = value; QueueRedraw(); }
        }

        public override void _Draw()
        {
            var w = Size.X;
            var h = Size.Y;
            var girdle = h * 0.36f;
            // A pentagon with the table across the middle 60% of the top, the girdle at 36% of the
            // height and the point at bottom centre.
            Vector2[] outline =
            [
                new Vector2(w * 0.2f, 0), new Vector2(w * 0.8f, 0), new Vector2(w, girdle),
                new Vector2(w * 0.5f, h), new Vector2(0, girdle),
            ];
            DrawColoredPolygon(outline, _colour.Darkened(0.15f));
            // The lit upper facets, with a darker underside below the girdle for depth.
            DrawColoredPolygon([new Vector2(w * 0.2f, 0), new Vector2(w * 0.8f, 0), new Vector2(w, girdle), new Vector2(0, girdle)],
                _colour.Lightened(0.30f));
            // Drawn over the base, shading only the left half of the underside. The right half
            // keeps the base tone.
            DrawColoredPolygon([new Vector2(0, girdle), new Vector2(w * 0.5f, girdle), new Vector2(w * 0.5f, h)],
                _colour.Darkened(0.35f));
        }
    }

    public event Action? Pressed;

    private readonly Label _label;
    private readonly Gem _gem;
    private Color _colour = Colors.White;
    private bool _link;
    private bool _hover;

    /// <summary>
    /// Godot needs a parameterless constructor to create the script itself, and it gets the filled
    /// account layout.
    /// </summary>
    public TierBadge() : this(fill: true) { }

    /// <param name="fill">Expands to the row's width (the account layout); false sits at the gem's natural
    /// size (the launch bar).</param>
    public TierBadge(bool fill)
    {
        // Pass shows the tooltip yet lets clicks reach the parent. The children ignore the mouse
        // so the panel gets every event.
        MouseFilter = MouseFilterEnum.Pass;
        SizeFlagsHorizontal = fill ? SizeFlags.ExpandFill : SizeFlags.ShrinkBegin;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        TooltipText = "Your Patreon tier";

        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 7);
        AddChild(row);

        _gem = new Gem { CustomMinimumSize = new Vector2(12, 14), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        row.AddChild(_gem);

        _label = new Label { VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        _label.AddThemeFontSizeOverride("font_size", 14);
        row.AddChild(_label);

        // Hidden until one of the Show methods paints it.
        Visible = false;
    }

    /// <summary>Paints for a sign-in role ("creator"/"patron"/"none").</summary>
    public void Show(string role, string tier)
    {
        // An unknown role yields the default tuple, whose null text hides the badge. A blank
        // patron tier falls back to "Patron".
        var shown = role switch
        {
            "creator" => ("Creator", new Color("f4f4f4")),
            "patron" when !string.IsNullOrWhiteSpace(tier) => (tier.Trim(), ColourFor(tier)),
            "patron" => ("Patron", LauncherTheme.Accent),
            "none" => ("Free", new Color("9a9a9a")),
            _ => default,
        };
        Visible = shown.Item1 is not null;
        if (shown.Item1 is null) return;
        // Reset because ShowRequirement may have replaced the tooltip.
        TooltipText = "Your Patreon tier";
        Paint(shown.Item1, shown.Item2);
    }

    /// <summary>Shows the membership a listing wants, for the launch bar.</summary>
    public void ShowRequirement(string tier)
    {
        Visible = true;
        TooltipText = $"A {tier.Trim()} (or higher) Patreon membership unlocks this project.";
        Paint($"Requires {tier.Trim()}", ColourFor(tier));
    }

    /// <summary>Turns the badge into a button, for the copyright footer's tier readout.</summary>
    public void ShowLink(string text, Color colour, string tooltip)
    {
        _link = true;
        Visible = true;
        TooltipText = tooltip;
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        // Repaints with the current text and colour, so only the hover state changes the tones.
        MouseEntered += () => { _hover = true; Paint(_label.Text, _colour); };
        MouseExited += () => { _hover = false; Paint(_label.Text, _colour); };
        // Fires on the left-button press rather than on release.
        GuiInput += (e) => { if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true }) Pressed?.Invoke(); };
        Paint(text, colour);
    }

    private void Paint(string text, Color colour)
    {
        _colour = colour;
        _label.Text = text;
        // The text blends 35% toward white, or 60% while a link is hovered.
        _label.AddThemeColorOverride("font_color", colour.Lerp(Colors.White, _link && _hover ? 0.6f : 0.35f));
        _gem.Colour = colour;
        AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(colour, _link && _hover ? 0.24f : 0.12f),
            BorderColor = new Color(colour, _link && _hover ? 0.85f : 0.55f),
            BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
            CornerRadiusTopLeft = 11, CornerRadiusTopRight = 11, CornerRadiusBottomLeft = 11, CornerRadiusBottomRight = 11,
            ContentMarginLeft = 9, ContentMarginRight = 11, ContentMarginTop = 3, ContentMarginBottom = 3,
        });
    }

    /// <summary>The gem's colour for a tier name, so we don't track a fixed reward list yet.</summary>
    public static Color ColourFor(string tier)
    {
        var name = tier.Trim().ToLowerInvariant();
        // Case-insensitive substring match where the first hit wins, so "Gold Silver" is silver.
        // Unknown names take the accent colour.
        return name switch
        {
            var t when t.Contains("bronze") => new Color("cd8a4f"),
            var t when t.Contains("silver") => new Color("c9ced6"),
            var t when t.Contains("gold") => new Color("e8c45c"),
            var t when t.Contains("platinum") => new Color("b9e3e6"),
            var t when t.Contains("sapphire") => new Color("4f86f0"),
            var t when t.Contains("unobtainium") => new Color("b57cff"),
            var t when t.Contains("free") => new Color("9a9a9a"),
            _ => LauncherTheme.Accent,
        };
    }
}
