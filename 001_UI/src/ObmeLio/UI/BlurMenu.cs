/*
 * Opens a popup list of buttons over the current scene, above an anchor control, with the scene
 * behind the panel blurred by a screen-texture shader. Open builds a full-screen catcher control
 * holding a panel, adds it to the scene, and only then measures the panel, places it and passes
 * its final size to the shader so the rounded mask fits. Picking an item, a mouse press that
 * reaches the catcher, or the cancel action all end in Close, which frees the menu once and fires
 * the optional closed callback. Item presses then report the item's index to chosen.
 */
using System.Collections.Generic;
using Godot;

namespace ObmeLio.UI;

/// <summary>
/// A small context menu that blurs the scene behind itself through a
/// screen-texture backdrop shader with rounded corners.
/// </summary>
public partial class BlurMenu : Control
{
    /// <summary>
    /// Disabled items are still listed but can't be pressed; an empty tooltip shows none.
    /// </summary>
    public sealed record Item(string Text, bool Enabled = true, string Tooltip = "");

    /// <summary>Opens above <paramref name="anchor"/>, left-aligned, and marks
    /// <paramref name="marked"/> with a selection dot if that's not -1.</summary>
    public static BlurMenu Open(Control anchor, IReadOnlyList<Item> items, System.Action<int> chosen, int marked = -1, System.Action closed = null)
    {
        // Returns null without opening anything when there are no items or the current scene isn't
        // a Control, so callers must allow for a null menu.
        if (items.Count == 0 || anchor.GetTree().CurrentScene is not Control scene) return null;
        // The catcher fills the whole scene and stops mouse input, so clicks outside the panel
        // land here rather than on the UI beneath.
        var menu = new BlurMenu { MouseFilter = MouseFilterEnum.Stop, _closed = closed };
        menu.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Any mouse button press that reaches the catcher itself closes the menu without calling
        // chosen.
        menu.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true }) menu.Close(); };

        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", new StyleBoxEmpty { ContentMarginLeft = 4, ContentMarginRight = 4, ContentMarginTop = 4, ContentMarginBottom = 4 });
        // The blur rect is added before the button box, so it draws beneath the buttons. The
        // PanelContainer stretches it to the panel's size, and Ignore keeps it from taking clicks.
        var blur = new ColorRect
        {
            Material = new ShaderMaterial { Shader = BlurShader },
            MouseFilter = MouseFilterEnum.Ignore
        };
        panel.AddChild(blur);
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 0);
        panel.AddChild(box);
        for (int i = 0; i < items.Count; i++)
        {
            // Copying i gives each Pressed handler its own index; the loop variable is shared
            // across all iterations.
            int index = i;
            var button = new Button { Text = items[i].Text, Alignment = HorizontalAlignment.Left, FocusMode = FocusModeEnum.None, Disabled = !items[i].Enabled, TooltipText = items[i].Tooltip };
            // With marked at -1 no item gets an icon; otherwise every item gets a dot, and the
            // empty one keeps the texts aligned.
            if (marked >= 0) button.Icon = LauncherTheme.Dot(i == marked);
            button.AddThemeFontSizeOverride("font_size", 15);
            button.AddThemeColorOverride("font_color", LauncherTheme.Text);
            button.AddThemeColorOverride("font_hover_color", Colors.White);
            button.AddThemeColorOverride("font_disabled_color", LauncherTheme.Muted);
            button.AddThemeConstantOverride("h_separation", 8);
            var plain = new StyleBoxEmpty { ContentMarginLeft = 8, ContentMarginRight = 10, ContentMarginTop = 6, ContentMarginBottom = 6 };
            var hover = new StyleBoxFlat { BgColor = new Color(1, 1, 1, 0.1f), CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3, ContentMarginLeft = 8, ContentMarginRight = 10, ContentMarginTop = 6, ContentMarginBottom = 6 };
            foreach (string state in new[] { "normal", "focus", "disabled" }) button.AddThemeStyleboxOverride(state, plain);
            foreach (string state in new[] { "hover", "pressed", "hover_pressed" }) button.AddThemeStyleboxOverride(state, hover);
            // Close runs first, so the closed callback has already fired by the time chosen
            // receives the index.
            button.Pressed += () => { menu.Close(); chosen(index); };
            box.AddChild(button);
        }
        menu.AddChild(panel);
        // The panel is measured only after the menu joins the scene, so the buttons can pick up
        // theme values inherited through the tree.
        scene.AddChild(menu);

        var size = panel.GetCombinedMinimumSize();
        // The panel is at least as wide as the anchor: content 120 px wide over a 180 px anchor
        // gives 180.
        panel.Size = new Vector2(System.Math.Max(size.X, anchor.Size.X), size.Y);
        // Places the panel's bottom edge 4 px above the anchor's top, relative to the scene. For
        // example, anchor at (300, 500), scene at the origin and panel 90 tall give (300, 406).
        panel.Position = anchor.GlobalPosition - scene.GlobalPosition - new Vector2(0, panel.Size.Y + 4);
        ((ShaderMaterial)blur.Material).SetShaderParameter("size", panel.Size);
        return menu;
    }

    private System.Action _closed;
    /// <summary>
    /// Built on first use and shared by every menu.
    /// </summary>
    private static Godot.Shader _blurShader;

    /// <summary>
    /// Samples lie two screen pixels apart, so the 7 taps span 13 pixels each way. The weight
    /// exp(-(x²+y²)/6) is 1 at the centre and about 0.05 at a corner tap. Alpha comes from the
    /// distance to a rounded rectangle of the size uniform, giving an edge about one pixel wide.
    /// </summary>
    private static Shader BlurShader => _blurShader ??= new Shader
    {
        // 7x7 gaussian blur of the framebuffer (which already holds the scene),
        // tinted dark, faded out past the edges of a rounded rectangle.
        Code = """
            shader_type canvas_item;
            uniform sampler2D screen : hint_screen_texture, filter_linear;
            uniform vec2 size = vec2(200.0, 100.0);
            uniform float radius = 6.0;
            void fragment() {
                vec2 step = SCREEN_PIXEL_SIZE * 2.0;
                vec3 sum = vec3(0.0);
                float total = 0.0;
                for (int x = -3; x <= 3; x++) {
                    for (int y = -3; y <= 3; y++) {
                        float w = exp(-float(x * x + y * y) / 6.0);
                        sum += texture(screen, SCREEN_UV + vec2(float(x), float(y)) * step).rgb * w;
                        total += w;
                    }
                }
                vec3 colour = mix(sum / total, vec3(0.06), 0.3);
                vec2 p = UV * size;
                vec2 q = abs(p - size * 0.5) - (size * 0.5 - radius);
                float d = length(max(q, 0.0)) - radius;
                COLOR = vec4(colour, clamp(0.5 - d, 0.0, 1.0));
            }
            """
    };

    public void Close()
    {
        // This guard lets Close be reached more than once, for example from a press plus the
        // cancel action, while still invoking _closed only once.
        if (IsQueuedForDeletion()) return;
        QueueFree();
        _closed?.Invoke();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e.IsActionPressed("ui_cancel"))
        {
            Close();
            // Marking the cancel as handled stops other nodes from also reacting to the same key.
            GetViewport().SetInputAsHandled();
        }
    }
}
