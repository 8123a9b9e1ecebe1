// Stand-in for the Godot engine: math types, the OS and display, logging and paths.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Godot;

/// <summary>
/// Provides Godot's value types (colors, vectors, rects) with their arithmetic, plus static OS,
/// display, logging and path helpers that answer from the .NET runtime, environment variables and
/// fixed values.
/// </summary>
public enum Error : long { Ok = 0, Failed = 1, FileCantWrite = 13, FileCorrupt = 16 }
public enum HorizontalAlignment : long { Left = 0, Center = 1, Right = 2 }
public enum VerticalAlignment : long { Center = 1, Bottom = 2 }
public enum MouseButton : long { Left = 1 }

public struct Color
{
    public float R, G, B, A;

    public Color(float r, float g, float b, float a = 1) => (R, G, B, A) = (r, g, b, a);
    public Color(Color c, float a = 1) : this(c.R, c.G, c.B, a) { }

    // "rrggbb" or "rrggbbaa", with or without '#'.
    public Color(string code)
    {
        var hex = code.TrimStart('#');
        // Three- and four-digit shorthand codes throw here, though Godot accepts them.
        var value = uint.Parse(hex.Length is 6 or 8 ? hex : throw new ArgumentOutOfRangeException(nameof(code)), NumberStyles.HexNumber);
        if (hex.Length == 6) value = value << 8 | 0xFF;
        (R, G, B, A) = ((value >> 24) / 255f, (value >> 16 & 0xFF) / 255f, (value >> 8 & 0xFF) / 255f, (value & 0xFF) / 255f);
    }

    public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
    public readonly Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);
    public readonly Color Lerp(Color to, float weight)
        => new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

    public static Color FromHsv(float hue, float saturation, float value, float alpha = 1)
    {
        if (saturation == 0) return new Color(value, value, value, alpha);
        var h = hue * 6 % 6;
        var i = (int)MathF.Floor(h);
        float f = h - i, p = value * (1 - saturation), q = value * (1 - saturation * f), t = value * (1 - saturation * (1 - f));
        return i switch
        {
            0 => new Color(value, t, p, alpha),
            1 => new Color(q, value, p, alpha),
            2 => new Color(p, value, t, alpha),
            3 => new Color(p, q, value, alpha),
            4 => new Color(t, p, value, alpha),
            _ => new Color(value, p, q, alpha),
        };
    }
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
    public static Color Transparent => new(1, 1, 1, 0);
}

public struct Vector2
{
    public float X, Y;

    public Vector2(float x, float y) => (X, Y) = (x, y);
    public static Vector2 Zero => new(0, 0);
    public static Vector2 Right => new(1, 0);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly Vector2 Rotated(float angle)
        => new(X * MathF.Cos(angle) - Y * MathF.Sin(angle), X * MathF.Sin(angle) + Y * MathF.Cos(angle));

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
}

public struct Vector2I
{
    public int X, Y;

    public Vector2I(int x, int y) => (X, Y) = (x, y);

    public static Vector2I operator +(Vector2I left, Vector2I right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2I operator -(Vector2I left, Vector2I right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2I operator /(Vector2I vec, int divisor) => new(vec.X / divisor, vec.Y / divisor);
}

public struct Rect2
{
    public Rect2(Vector2 position, Vector2 size) => (Position, Size) = (position, size);
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
}

public struct Rect2I
{
    public Rect2I(Vector2I position, Vector2I size) => (Position, Size) = (position, size);
    public Vector2I Position { readonly get; set; }
    public Vector2I Size { readonly get; set; }
}

public static class Mathf
{
    public const float Tau = MathF.Tau;
    public static float Abs(float s) => MathF.Abs(s);
    public static float Ceil(float s) => MathF.Ceiling(s);
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static float Min(float a, float b) => MathF.Min(a, b);
}

public static class GD
{
    public static void Print(string what) => Console.WriteLine(what);
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);

    // Godot answers null for a resource that is not there.
    public static T Load<T>(string path) where T : class
        => File.Exists(ProjectSettings.GlobalizePath(path)) ? Activator.CreateInstance(typeof(T)) as T : null;
}

public static class ProjectSettings
{
    public static string GlobalizePath(string path)
    {
        // The Linux data folder is used on every OS here, while Godot uses the system's own app
        // data folder on Windows and macOS.
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg ? xdg
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        return path.StartsWith("user://") ? Path.Combine(data, "ObmeLio", path[7..])
            : path.StartsWith("res://") ? Path.Combine(AppContext.BaseDirectory, path[6..]) : path;
    }
}

public static class OS
{
    internal static string[] UserArgs = [];
    internal static bool Editor;
    internal static string ExecutablePath = Environment.ProcessPath;

    public static string[] GetCmdlineUserArgs() => (string[])UserArgs.Clone();
    public static string GetExecutablePath() => ExecutablePath;
    /// <summary>
    /// Only the "editor" tag can be true here; Godot also reports platform and build tags.
    /// </summary>
    public static bool HasFeature(string tagName) => tagName == "editor" && Editor;

    // Plays the system browser for loopback http pages (fetched in the background, redirects followed); anything else is only printed.
    public static Error ShellOpen(string uri)
    {
        if (Uri.TryCreate(uri, UriKind.Absolute, out var target) && target.Scheme == "http" && target.IsLoopback)
            Task.Run(async () =>
            {
                try { using var browser = new System.Net.Http.HttpClient(); (await browser.GetAsync(target)).Dispose(); }
                catch (Exception e) { GD.PushError("ShellOpen " + uri + ": " + e.Message); }
            });
        else GD.Print("ShellOpen " + uri);
        return Error.Ok;
    }
}

public static class DisplayServer
{
    public enum WindowResizeEdge : long { TopLeft = 0, Top = 1, TopRight = 2, Left = 3, Right = 4, BottomLeft = 5, Bottom = 6, BottomRight = 7 }
    internal static bool Headless;

    public static string GetName() => Headless ? "headless" : OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "X11";
    /// <summary>
    /// A fixed 1920 by 1080 rect for any screen, where Godot reports the real usable area.
    /// </summary>
    public static Rect2I ScreenGetUsableRect(int screen = -1) => new(new Vector2I(0, 0), new Vector2I(1920, 1080));
    /// <summary>
    /// Dragging and resizing do nothing here; Godot hands them to the system's window manager.
    /// </summary>
    public static void WindowStartDrag(int windowId = 0) { }
    public static void WindowStartResize(WindowResizeEdge edge, int windowId = 0) { }
}

public static class RenderingServer
{
    public class SignalName { public static readonly StringName FramePostDraw = "frame_post_draw"; }
    public static RenderingServerInstance Singleton { get; } = new();
}

public class RenderingServerInstance : GodotObject { internal RenderingServerInstance() { } }

public class TextServer : GodotObject
{
    public enum AutowrapMode : long { WordSmart = 3 }
    [Flags] public enum JustificationFlag : long { Kashida = 1, WordBound = 2 }
    public enum Direction : long { Auto = 0 }
    public enum Orientation : long { Horizontal = 0 }
    internal TextServer() { }

    // An OpenType tag: four characters packed into an integer, "tnum" -> 0x746E756D.
    public long NameToTag(string name) => name.PadRight(4)[..4].Aggregate(0L, (tag, c) => tag << 8 | c);
}

public static class TextServerManager
{
    public static TextServerManagerInstance Singleton { get; } = new();
}

public class TextServerManagerInstance : GodotObject
{
    private readonly TextServer _primary = new();
    internal TextServerManagerInstance() { }
    public TextServer GetPrimaryInterface() => _primary;
}
