/*
 * Draws window-control glyphs (minimise, close, settings cog, folder) in _Draw from lines,
 * polylines and arcs, not from text. The constructor sets each kind's size and tooltip. It
 * replaces every state's stylebox with an empty one so only the custom drawing shows, and it
 * redraws on mouse enter and exit so the hover colours update.
 */
using Godot;

namespace ObmeLio.UI;

/// <summary>A flat window-control button — red on hover for close — drawn in code so
/// every glyph is drawn the same way regardless of installed fonts.</summary>
public partial class WindowButton : Button
{
    public enum Kind { Minimize, Close, Settings, Folder }

    private readonly Kind _kind;

    public WindowButton() : this(Kind.Close) { }

    public WindowButton(Kind kind)
    {
        _kind = kind;
        Flat = true;
        FocusMode = FocusModeEnum.None;
        CustomMinimumSize = kind == Kind.Settings ? new Vector2(34, 34)
                          : kind == Kind.Folder ? new Vector2(18, 26)
                          : new Vector2(40, 30);
        TooltipText = kind switch { Kind.Close => "Close",
                                    Kind.Settings => "Settings",
                                    Kind.Folder => "",
                                    _ => "Minimise" };
        if (kind == Kind.Folder) MouseDefaultCursorShape = CursorShape.PointingHand;
        // Empty styleboxes for every state, focus included, so the theme draws no background or
        // focus ring under the glyph.
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" })
            AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        MouseEntered += QueueRedraw;
        MouseExited += QueueRedraw;
    }

    public override void _Draw()
    {
        bool hovered = IsHovered();
        // On hover the whole button is filled: red for Close, faint white for Minimize and
        // Settings. Folder gets no fill and changes its stroke colour instead.
        if (hovered && _kind != Kind.Folder)
            DrawRect(new Rect2(Vector2.Zero, Size),
                _kind == Kind.Close ? new Color("c42b1c") : new Color(1, 1, 1, 0.08f));

        Color glyph = hovered ? Colors.White : LauncherTheme.Text;
        Vector2 c = Size / 2f;
        if (_kind == Kind.Folder)
        {
            // A slim folder outline.
            Color stroke = Disabled ? LauncherTheme.Muted : hovered ? LauncherTheme.Accent : LauncherTheme.Text;
            const float w = 16, h = 9;
            // The origin sits 1px from the left and 7px above centre. The tab top at y 1.5 and the
            // body bottom at 3.5 + 9 = 12.5 then span c.Y - 5.5 to c.Y + 5.5, so the outline is
            // centred vertically.
            Vector2 o = new(1, c.Y - 7);
            Vector2[] body =
            {
                // Folder silhouette: a tab on the upper left, then the body.
                o + new Vector2(0, 1.5f),
                o + new Vector2(5.5f, 1.5f),
                o + new Vector2(7.5f, 3.5f),
                o + new Vector2(w, 3.5f),
                o + new Vector2(w, 3.5f + h),
                o + new Vector2(0, 3.5f + h),
                o + new Vector2(0, 1.5f),
            };
            DrawPolyline(body, stroke, 1.4f, true);
            // A fold line below the tab
            DrawLine(o + new Vector2(0, 5.5f), o + new Vector2(w, 5.5f), stroke, 1.2f, true);
        }
        else if (_kind == Kind.Settings)
        {
            // Cog: eight blunt teeth around a round hub.
            for (int i = 0; i < 8; i++)
            {
                // Teeth are spaced Tau/8, or 45 degrees, apart. Each tooth runs from radius 5.5 to
                // 8.5 and overlaps the 2.4-wide hub ring at radius 5.2.
                var dir = Vector2.Right.Rotated(i * Mathf.Tau / 8);
                DrawLine(c + dir * 5.5f, c + dir * 8.5f, glyph, 3f, true);
            }
            DrawArc(c, 5.2f, 0, Mathf.Tau, 32, glyph, 2.4f, true);
        }
        else if (_kind == Kind.Minimize) DrawLine(c + new Vector2(-5.5f, 0), c + new Vector2(5.5f, 0), glyph, 1.2f, true);
        else
        {
            // Close is two diagonals across an 11 by 11 box centred on the button.
            DrawLine(c + new Vector2(-5.5f, -5.5f), c + new Vector2(5.5f, 5.5f), glyph, 1.2f, true);
            DrawLine(c + new Vector2(-5.5f, 5.5f), c + new Vector2(5.5f, -5.5f), glyph, 1.2f, true);
        }
    }
}
