// Stand-in for the Godot engine: canvas items, controls, windows and dialogs; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

/// <summary>
/// Gives calling code Godot's control, container, button, label, window and dialog classes as plain
/// objects: properties only store values, minimum sizes come from visible children and estimated
/// text, and stylebox lookups check overrides first and then parent themes.
/// </summary>
public class CanvasItem : Node
{
    internal CanvasItem() { }
    public bool Visible { get; set; } = true;
    public Color Modulate { get; set; } = Colors.White;
    public Material Material { get; set; }

    public virtual void _Draw() { }
    /// <summary>
    /// Does nothing, so _Draw is never called here, while Godot schedules a _Draw call for the next
    /// frame.
    /// </summary>
    public void QueueRedraw() { }
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
}

public class Control : CanvasItem
{
    public enum CursorShape : long { PointingHand = 2, Vsize = 9, Hsize = 10, Bdiagsize = 11, Fdiagsize = 12 }
    public enum FocusModeEnum : long { None = 0 }
    public enum GrowDirection : long { Begin = 0, End = 1 }
    public enum LayoutPreset : long { TopRight = 1, LeftWide = 9, FullRect = 15 }
    public enum LayoutPresetMode : long { Minsize = 0 }
    public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }
    [Flags] public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = Fill | Expand, ShrinkCenter = 4, ShrinkEnd = 8 }

    public class SignalName
    {
        public static readonly StringName GuiInput = "gui_input";
        public static readonly StringName MouseEntered = "mouse_entered";
        public static readonly StringName MouseExited = "mouse_exited";
    }

    public delegate void GuiInputEventHandler(InputEvent @event);
    public event GuiInputEventHandler GuiInput;
    public event Action MouseEntered;
    public event Action MouseExited;

    private readonly Dictionary<(string Kind, string Name), object> _overrides = new();

    public float AnchorLeft { get; set; }
    public float AnchorTop { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorBottom { get; set; }
    public float OffsetLeft { get; set; }
    public float OffsetTop { get; set; }
    public float OffsetRight { get; set; }
    public float OffsetBottom { get; set; }
    public bool ClipContents { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public FocusModeEnum FocusMode { get; set; }
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public CursorShape MouseDefaultCursorShape { get; set; }
    public MouseFilterEnum MouseFilter { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public Theme Theme { get; set; }
    public string TooltipText { get; set; } = "";

    public Vector2 GlobalPosition
    {
        get => Parent is Control parent ? parent.GlobalPosition + Position : Position;
        set => Position = Parent is Control parent ? value - parent.GlobalPosition : value;
    }

    /// <summary>
    /// Here only the margin sets the offsets, for every preset; in Minsize mode Godot also sizes a
    /// corner or side preset from the control's minimum size.
    /// </summary>
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        (AnchorLeft, AnchorTop, AnchorRight, AnchorBottom) = preset switch
        {
            LayoutPreset.TopRight => (1f, 0f, 1f, 0f),
            LayoutPreset.LeftWide => (0f, 0f, 0f, 1f),
            _ => (0f, 0f, 1f, 1f),
        };
        OffsetLeft = OffsetTop = margin;
        OffsetRight = OffsetBottom = -margin;
    }

    // Text is estimated, containers stack their visible children.
    public Vector2 GetCombinedMinimumSize()
    {
        var own = MinimumSize();
        return new Vector2(Math.Max(own.X, CustomMinimumSize.X), Math.Max(own.Y, CustomMinimumSize.Y));
    }

    /// <summary>
    /// Boxes add no separation between children here and margin containers add no margins, unlike
    /// Godot, which adds the theme's separation and margin constants.
    /// </summary>
    internal virtual Vector2 MinimumSize()
    {
        var sizes = GetChildren().OfType<Control>().Where(c => c.Visible).Select(c => c.GetCombinedMinimumSize()).ToList();
        return this switch
        {
            VBoxContainer => new Vector2(sizes.Select(s => s.X).DefaultIfEmpty().Max(), sizes.Sum(s => s.Y)),
            HBoxContainer => new Vector2(sizes.Sum(s => s.X), sizes.Select(s => s.Y).DefaultIfEmpty().Max()),
            _ => new Vector2(sizes.Select(s => s.X).DefaultIfEmpty().Max(), sizes.Select(s => s.Y).DefaultIfEmpty().Max()),
        };
    }

    /// <summary>
    /// Does nothing here; in Godot the control takes keyboard focus.
    /// </summary>
    public void GrabFocus() { }
    public void AddThemeColorOverride(StringName name, Color color) => _overrides[("color", name.ToString())] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => _overrides[("constant", name.ToString())] = constant;
    public void AddThemeFontOverride(StringName name, Font font) => _overrides[("font", name.ToString())] = font;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _overrides[("font_size", name.ToString())] = fontSize;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _overrides[("stylebox", name.ToString())] = stylebox;
    public void RemoveThemeColorOverride(StringName name) => _overrides.Remove(("color", name.ToString()));
    public void RemoveThemeStyleboxOverride(StringName name) => _overrides.Remove(("stylebox", name.ToString()));

    // The override, else the nearest Theme up the tree for this class or its engine base classes.
    public StyleBox GetThemeStylebox(StringName name, StringName themeType = null)
    {
        if (_overrides.TryGetValue(("stylebox", name.ToString()), out var own)) return (StyleBox)own;
        var types = new List<string>();
        for (var type = GetType(); type != typeof(CanvasItem); type = type.BaseType)
            if (type.Assembly == typeof(Control).Assembly) types.Add(themeType?.ToString() ?? type.Name);
        for (var node = (Node)this; node != null; node = node.Parent)
            if (node is Control { Theme: { } theme } && types.Select(t => theme.Get("stylebox", name, t)).FirstOrDefault(s => s != null) is StyleBox found)
                return found;
        return new StyleBoxFlat();
    }
}

public class BaseButton : Control
{
    public new class SignalName : Control.SignalName { public static readonly StringName Pressed = "pressed"; }
    public event Action Pressed;
    internal bool ButtonPressed;

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }
    /// <summary>
    /// Always false here; Godot reports whether the mouse is over the button.
    /// </summary>
    public bool IsHovered() => false;
    public void SetPressedNoSignal(bool pressed) => ButtonPressed = pressed;
}

public class Button : BaseButton
{
    public string Text { get; set; } = "";
    public bool Flat { get; set; }
    public Texture2D Icon { get; set; }
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public HorizontalAlignment IconAlignment { get; set; }
    internal override Vector2 MinimumSize() => Font.Estimate(Text, 16) + new Vector2(28, 18);
}

public class Label : Control
{
    public string Text { get; set; } = "";
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public bool ClipText { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    internal override Vector2 MinimumSize() => Font.Estimate(Text, 16);
}

public class LineEdit : Control
{
    public new class SignalName : Control.SignalName { public static readonly StringName TextSubmitted = "text_submitted"; }
    public delegate void TextSubmittedEventHandler(string newText);
    public event TextSubmittedEventHandler TextSubmitted;

    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public int MaxLength { get; set; }
}

public class Range : Control
{
    private double _value;
    public double MaxValue { get; set; } = 100;
    /// <summary>
    /// Clamped to 0..MaxValue here, with no MinValue and no step rounding, both of which Godot's
    /// Range applies.
    /// </summary>
    public double Value { get => _value; set => _value = Math.Clamp(value, 0, MaxValue); }
}

public class ProgressBar : Range { public bool ShowPercentage { get; set; } = true; }
public class ColorRect : Control { public Color Color { get; set; } = Colors.White; }
public class HSeparator : Control { }
public class VBoxContainer : Control { }
public class HBoxContainer : Control { }
public class HFlowContainer : Control { }
public class CenterContainer : Control { }
public class MarginContainer : Control { }
public class PanelContainer : Control { }

public class ScrollContainer : Control
{
    public enum ScrollMode : long { Disabled = 0 }
    public ScrollMode HorizontalScrollMode { get; set; } = (ScrollMode)1;
    public int ScrollVertical { get; set; }
}

public class TextureRect : Control
{
    public enum ExpandModeEnum : long { IgnoreSize = 1 }
    public enum StretchModeEnum : long { Scale = 0, Tile = 1, KeepAspectCentered = 5, KeepAspectCovered = 6 }
    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}

public class Viewport : Node
{
    internal Viewport() { }
    public ViewportTexture GetTexture() => new(this);
    /// <summary>
    /// Does nothing here; Godot stops the current event from reaching further nodes.
    /// </summary>
    public void SetInputAsHandled() { }
}

public class Window : Viewport
{
    public enum ModeEnum : long { Windowed = 0, Minimized = 1 }
    public ModeEnum Mode { get; set; }
    public Vector2I Size { get; set; } = new(100, 100);
    public Vector2I Position { get; set; }
    public int CurrentScreen { get; set; }
    public string Title { get; set; } = "";
    public bool Visible { get; set; } = true;

    public void Hide() => Visible = false;

    /// <summary>
    /// Only grows Size and shows the window; Godot also centers it on its parent.
    /// </summary>
    public void PopupCentered(Vector2I? minsize = null)
    {
        if (minsize is { } min) Size = new Vector2I(Math.Max(Size.X, min.X), Math.Max(Size.Y, min.Y));
        Visible = true;
    }
}

public class AcceptDialog : Window
{
    public class SignalName { public static readonly StringName Confirmed = "confirmed"; }
    public event Action Confirmed;
    public AcceptDialog() => Visible = false;
    public string DialogText { get; set; } = "";
    public string OkButtonText { get; set; } = "OK";
}

public class ConfirmationDialog : AcceptDialog { public string CancelButtonText { get; set; } = "Cancel"; }

public class FileDialog : ConfirmationDialog
{
    public enum FileModeEnum : long { OpenDir = 2 }
    public enum AccessEnum : long { Filesystem = 2 }
    public new class SignalName : AcceptDialog.SignalName { public static readonly StringName DirSelected = "dir_selected"; }
    public delegate void DirSelectedEventHandler(string dir);
    public event DirSelectedEventHandler DirSelected;

    public FileModeEnum FileMode { get; set; }
    public AccessEnum Access { get; set; }
    public string CurrentDir { get; set; } = "";
    public bool UseNativeDialog { get; set; }
}
