/*
 * Holds the launcher's shared colours and fonts and builds its visual styles. Create returns a
 * dark Theme covering buttons, popup menus, dialogs, embedded windows, line edits, separators and
 * box spacing. Ready and Select restyle single buttons through per-control overrides layered on
 * top of a theme like that one. Fonts and the drawn chevron and dot textures are made on first use
 * and cached in static fields, so every caller gets the same instances.
 */
using Godot;

namespace ObmeLio.UI;

public static class LauncherTheme
{
    public static readonly Color Text = new("dedede");
    public static readonly Color Muted = new("8e8e8e");
    public static readonly Color Accent = new("f2f2f2");
    public static readonly Color Panel = new("1c1c1c");

    public const int FontSize = 16;

    /// <summary>
    /// Loaded lazily by Body and Title.
    /// </summary>
    private static Font _body, _title;
    private static ImageTexture _chevron, _dotOn, _dotOff;

    public static Font Body => _body ??= GD.Load<FontFile>("res://UI/Fonts/BarlowCondensed-Medium.ttf");
    public static Font Title => _title ??= GD.Load<FontFile>("res://UI/Fonts/BarlowCondensed-Bold.ttf");

    public static Theme Create(bool fonts = false)
    {
        // With fonts false, the engine's default font is kept at size 14; with fonts true, Body is
        // used at size 16.
        var theme = new Theme { DefaultFontSize = fonts ? FontSize : 14 };
        if (fonts) theme.DefaultFont = Body;
        theme.SetColor("font_color", "Label", Text);
        theme.SetColor("font_color", "Button", Text);
        theme.SetColor("font_disabled_color", "Button", Muted);

        // One box per button state. Each box has 14 px side margins and corners of radius 5.
        foreach (string state in new[] { "normal", "hover", "pressed", "disabled", "focus" })
        {
            var box = new StyleBoxFlat
            {
                BgColor = state switch { "hover" => new("343434"), "pressed" => new("3e3e3e"), "disabled" => new("1f1f1f"), _ => new("2a2a2a") },
                CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5, CornerRadiusBottomLeft = 5, CornerRadiusBottomRight = 5,
                ContentMarginLeft = 14, ContentMarginRight = 14,
            };
            // Vertical margins of 9 make a button 18 px taller than its text.
            box.ContentMarginTop = box.ContentMarginBottom = 9;
            if (state == "focus")
            {
                // The focus box is drawn over the state box, so a transparent fill leaves the
                // state colour showing under a one-pixel accent outline.
                box.BgColor = Colors.Transparent;
                box.BorderColor = Accent;
                box.SetBorderWidthAll(1);
            }
            theme.SetStylebox(state, "Button", box);
        }

        theme.SetStylebox("panel", "PopupMenu", Box(Panel, 0.12f, 5, 4));
        theme.SetStylebox("hover", "PopupMenu", new StyleBoxFlat { BgColor = new Color(1, 1, 1, 0.08f), CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3 });
        theme.SetStylebox("separator", "PopupMenu", new StyleBoxLine { Color = new Color(1, 1, 1, 0.1f), Thickness = 1 });
        theme.SetColor("font_color", "PopupMenu", Text);
        theme.SetColor("font_hover_color", "PopupMenu", Colors.White);
        theme.SetColor("font_disabled_color", "PopupMenu", Muted);
        theme.SetConstant("v_separation", "PopupMenu", 8);

        theme.SetStylebox("panel", "AcceptDialog", new StyleBoxFlat { BgColor = Panel, ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 12, ContentMarginBottom = 12 });

        // The window border is drawn outside the content by its expand margins: 8 px on the sides
        // and bottom, and 32 px on top so it also covers the title bar. The same box is used
        // whether or not the window has focus.
        StyleBoxFlat border = Box(Panel, 0.14f, 6, 0);
        border.ExpandMarginLeft = border.ExpandMarginRight = border.ExpandMarginBottom = 8;
        border.ExpandMarginTop = 32;
        theme.SetStylebox("embedded_border", "Window", border);
        theme.SetStylebox("embedded_unfocused_border", "Window", border);
        theme.SetColor("title_color", "Window", Text);

        theme.SetStylebox("normal", "LineEdit", Box(new("151515"), 0.16f, 4, 8));
        // The focus box draws over the normal one, so the dark fill stays and only the border
        // brightens, from 0.16 to 0.4 alpha.
        theme.SetStylebox("focus", "LineEdit", Box(Colors.Transparent, 0.4f, 4, 8));
        theme.SetColor("font_color", "LineEdit", Text);
        theme.SetColor("font_placeholder_color", "LineEdit", Muted);
        theme.SetColor("caret_color", "LineEdit", Text);
        theme.SetColor("selection_color", "LineEdit", new Color(1, 1, 1, 0.2f));

        theme.SetStylebox("separator", "HSeparator", new StyleBoxLine { Color = new Color(1, 1, 1, 0.12f), Thickness = 1 });
        theme.SetConstant("separation", "VBoxContainer", 12);
        theme.SetConstant("separation", "HBoxContainer", 12);
        return theme;
    }

    /// <summary>
    /// Builds a box with a one-pixel white border whose alpha is border, equal radius on every
    /// corner and equal content margin on every side.
    /// </summary>
    internal static StyleBoxFlat Box(Color bg, float border = 0.12f, int radius = 5, int margin = 6) => new()
    {
        BgColor = bg,
        BorderColor = new Color(1, 1, 1, border),
        BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
        CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius, CornerRadiusBottomLeft = radius, CornerRadiusBottomRight = radius,
        ContentMarginLeft = margin, ContentMarginRight = margin, ContentMarginTop = margin, ContentMarginBottom = margin,
    };

    // Ready buttons go green once everything's in place.
    public static void Ready(Button button, bool ready)
    {
        // Stripping the overrides first means calling with false restores the theme's look, and
        // repeated calls don't stack.
        foreach (string state in new[] { "normal", "hover", "pressed", "focus" }) button.RemoveThemeStyleboxOverride(state);
        button.RemoveThemeColorOverride("font_color");
        button.RemoveThemeColorOverride("font_hover_color");
        button.RemoveThemeColorOverride("font_pressed_color");
        if (!ready) return;
        foreach (string state in new[] { "normal", "hover", "pressed" })
        {
            // Duplicating the theme's own box keeps its radius and margins, and only the fill
            // changes. The theme must supply StyleBoxFlat boxes for these states, as Create's
            // does.
            var box = (StyleBoxFlat)((StyleBoxFlat)button.GetThemeStylebox(state)).Duplicate();
            box.BgColor = new Color(state switch { "hover" => "2a6b3e", "pressed" => "317a47", _ => "225a33" });
            button.AddThemeStyleboxOverride(state, box);
        }
        // An empty focus box hides the accent outline on green buttons.
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        foreach (string color in new[] { "font_color", "font_hover_color", "font_pressed_color" })
            button.AddThemeColorOverride(color, Colors.White);
    }

    // Dropdowns: faint until hovered, with a chevron that doesn't squash the text.
    public static void Select(Button select)
    {
        // This local Box hides the class-level one. Its border and fill values are alphas of
        // white.
        StyleBoxFlat Box(float border, float fill) => new()
        {
            BgColor = new Color(1, 1, 1, fill),
            BorderColor = new Color(1, 1, 1, border),
            BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4,
            ContentMarginLeft = 10, ContentMarginRight = 8, ContentMarginTop = 5, ContentMarginBottom = 5,
        };
        // Flat is switched off so the stylebox overrides below are drawn.
        select.Flat = false;
        select.AddThemeStyleboxOverride("normal", Box(0.16f, 0.02f));
        select.AddThemeStyleboxOverride("hover", Box(0.3f, 0.05f));
        select.AddThemeStyleboxOverride("pressed", Box(0.3f, 0.05f));
        select.AddThemeStyleboxOverride("hover_pressed", Box(0.3f, 0.05f));
        select.AddThemeStyleboxOverride("disabled", Box(0.08f, 0));
        select.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        select.AddThemeFontSizeOverride("font_size", 15);
        select.AddThemeColorOverride("font_color", Text);
        select.AddThemeColorOverride("font_hover_color", Colors.White);
        select.AddThemeColorOverride("font_pressed_color", Colors.White);
        select.AddThemeColorOverride("font_disabled_color", Muted);
        select.Icon = Chevron();
        select.AddThemeConstantOverride("h_separation", 10);
    }

    // Two edges meeting at the bottom point, antialiased over a pixel.
    private static ImageTexture Chevron()
    {
        // Cached after the first call.
        if (_chevron != null) return _chevron;
        const int w = 10, h = 6;
        var image = Image.CreateEmpty(w, h, false, Image.Format.Rgba8);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float px = x + 0.5f, py = y + 0.5f;
                // The V runs from the top corners down to the bottom centre: the target row is (h
                // - 1.5) - |px - w/2|. Scaling the vertical gap by 0.7071 approximates the
                // perpendicular distance to a 45° edge. For example, pixel (4, 4) has target row
                // 4, so d is 0.
                float d = Mathf.Abs(py - 0.5f - ((h - 1.5f) - Mathf.Abs(px - w / 2f))) * 0.7071f;
                // Alpha is full when a pixel lies within 0.25 px of an edge and reaches zero at
                // 1.25 px; for example, d of 0.707 gives about 0.54.
                float a = Mathf.Clamp(1.25f - d, 0, 1);
                image.SetPixel(x, y, new Color(Text, a));
            }
        return _chevron = ImageTexture.CreateFromImage(image);
    }

    public static ImageTexture Dot(bool on)
    {
        // One cached texture for each state.
        if (on && _dotOn != null) return _dotOn;
        if (!on && _dotOff != null) return _dotOff;
        const int size = 8;
        var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        // The off dot is left as the blank image, a transparent 8x8 spacer.
        if (on)
        {
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = new Vector2(x + 0.5f - size / 2f, y + 0.5f - size / 2f).Length();
                    // Alpha is 3.2 - d: the dot is solid out to 2.2 px from the centre and gone
                    // past 3.2 px. The corner pixel, 4.95 px from the centre, stays clear.
                    image.SetPixel(x, y, new Color(Accent, Mathf.Clamp(size / 2f - 0.8f - d, 0, 1)));
                }
        }
        var texture = ImageTexture.CreateFromImage(image);
        if (on) _dotOn = texture; else _dotOff = texture;
        return texture;
    }
}
