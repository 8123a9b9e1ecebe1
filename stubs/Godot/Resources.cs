// Stand-in for the Godot engine: resources; images hold real pixels, decoded and saved through SkiaSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Godot;

public class Resource : GodotObject
{
    /// <summary>
    /// The subresources argument is ignored here: each copy is shallow apart from what a Copied
    /// override clones, whereas Godot also copies nested resources when it is true.
    /// </summary>
    public Resource Duplicate(bool subresources = false)
    {
        var copy = (Resource)MemberwiseClone();
        copy.Copied();
        return copy;
    }

    internal virtual void Copied() { }
}

public class Image : Resource
{
    public enum Format : long { Rgb8 = 4, Rgba8 = 5 }
    public enum Interpolation : long { Bilinear = 1, Lanczos = 4 }

    private int _width, _height;
    private Format _format = Format.Rgba8;
    private byte[] _data = [];

    private int Channels => _format == Format.Rgb8 ? 3 : 4;

    /// <summary>
    /// useMipmaps is ignored and no mipmaps are ever made, unlike Godot, which allocates a mipmap
    /// chain when it is true.
    /// </summary>
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
        => new() { _width = width, _height = height, _format = format, _data = new byte[width * height * (format == Format.Rgb8 ? 3 : 4)] };

    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
        => new() { _width = width, _height = height, _format = format, _data = (byte[])data.Clone() };

    internal override void Copied() => _data = (byte[])_data.Clone();

    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public byte[] GetData() => (byte[])_data.Clone();

    /// <summary>
    /// Nothing is checked here: an x past the width lands in the next row and a position past the
    /// data throws. Godot instead reports an error and leaves the image alone.
    /// </summary>
    public void SetPixel(int x, int y, Color color)
    {
        var at = (y * _width + x) * Channels;
        var channels = new[] { color.R, color.G, color.B, color.A };
        for (var i = 0; i < Channels; i++) _data[at + i] = (byte)Math.Round(Math.Clamp(channels[i], 0, 1) * 255);
    }

    public void Convert(Format format)
    {
        var rgba = Rgba();
        _format = format;
        SetRgba(rgba);
    }

    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        using var source = Bitmap();
        // Lanczos is sampled with a Catmull-Rom cubic filter here, not with a Lanczos filter as in
        // Godot.
        using var resized = source.Resize(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul),
            interpolation == Interpolation.Lanczos ? new SKSamplingOptions(SKCubicResampler.CatmullRom) : new SKSamplingOptions(SKFilterMode.Linear));
        (_width, _height) = (width, height);
        SetRgba(resized.Bytes);
    }

    public Error LoadPngFromBuffer(byte[] buffer) => Load(buffer, SKEncodedImageFormat.Png);
    public Error LoadJpgFromBuffer(byte[] buffer) => Load(buffer, SKEncodedImageFormat.Jpeg);
    public Error LoadWebpFromBuffer(byte[] buffer) => Load(buffer, SKEncodedImageFormat.Webp);

    public Error SavePng(string path)
    {
        try
        {
            using var bitmap = Bitmap();
            using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(ProjectSettings.GlobalizePath(path), png.ToArray());
            return Error.Ok;
        }
        catch (Exception) { return Error.FileCantWrite; }
    }

    private Error Load(byte[] buffer, SKEncodedImageFormat expected)
    {
        using var data = SKData.CreateCopy(buffer);
        using var codec = SKCodec.Create(data);
        if (codec == null || codec.EncodedFormat != expected) return Error.FileCorrupt;
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var bitmap = new SKBitmap(info);
        if (codec.GetPixels(info, bitmap.GetPixels()) != SKCodecResult.Success) return Error.FileCorrupt;
        (_width, _height) = (info.Width, info.Height);
        _format = codec.Info.AlphaType == SKAlphaType.Opaque ? Format.Rgb8 : Format.Rgba8;
        SetRgba(bitmap.Bytes);
        return Error.Ok;
    }

    private byte[] Rgba()
    {
        if (_format == Format.Rgba8) return _data;
        var rgba = new byte[_width * _height * 4];
        for (int i = 0, j = 0; i + 2 < _data.Length; i += 3, j += 4)
            (rgba[j], rgba[j + 1], rgba[j + 2], rgba[j + 3]) = (_data[i], _data[i + 1], _data[i + 2], 255);
        return rgba;
    }

    private void SetRgba(byte[] rgba)
    {
        _data = new byte[rgba.Length / 4 * Channels];
        for (int i = 0, j = 0; j < _data.Length; i += 4, j += Channels) Array.Copy(rgba, i, _data, j, Channels);
    }

    private SKBitmap Bitmap()
    {
        var bitmap = new SKBitmap(new SKImageInfo(_width, _height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        var rgba = Rgba();
        Marshal.Copy(rgba, 0, bitmap.GetPixels(), rgba.Length);
        return bitmap;
    }
}

public class Texture2D : Resource
{
    public Image GetImage() => Snapshot();
    internal virtual Image Snapshot() => null;
}

public class ImageTexture : Texture2D
{
    private Image _image;
    public static ImageTexture CreateFromImage(Image image) => new() { _image = (Image)image.Duplicate() };
    internal override Image Snapshot() => (Image)_image.Duplicate();
}

// Nothing is rendered: the viewport's picture is blank, at the window's size.
public class ViewportTexture : Texture2D
{
    private readonly Viewport _viewport;
    internal ViewportTexture(Viewport viewport) => _viewport = viewport;
    internal override Image Snapshot()
    {
        var size = _viewport is Window window ? window.Size : new Vector2I(1, 1);
        return Image.CreateEmpty(size.X, size.Y, false, Image.Format.Rgb8);
    }
}

public class Gradient : Resource
{
    public Color[] Colors { get; set; } = [new(0, 0, 0), new(1, 1, 1)];
    public float[] Offsets { get; set; } = [0, 1];
}

/// <summary>
/// GetImage gives null for this texture in this stub, since no Snapshot override draws the gradient
/// as Godot would.
/// </summary>
public class GradientTexture2D : Texture2D
{
    public Gradient Gradient { get; set; }
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
}

public class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;
}

public class StyleBoxEmpty : StyleBox { }

public class StyleBoxLine : StyleBox
{
    public Color Color { get; set; }
    public int Thickness { get; set; } = 1;
}

public class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public float ExpandMarginLeft { get; set; }
    public float ExpandMarginTop { get; set; }
    public float ExpandMarginRight { get; set; }
    public float ExpandMarginBottom { get; set; }

    public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;
}

public class Theme : Resource
{
    private readonly Dictionary<(string, string, string), object> _items = new();

    public Font DefaultFont { get; set; }
    public int DefaultFontSize { get; set; } = -1;

    public void SetColor(StringName name, StringName themeType, Color color) => _items[("color", name.ToString(), themeType.ToString())] = color;
    public void SetConstant(StringName name, StringName themeType, int constant) => _items[("constant", name.ToString(), themeType.ToString())] = constant;
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => _items[("stylebox", name.ToString(), themeType.ToString())] = texture;
    internal object Get(string kind, StringName name, string themeType) => _items.GetValueOrDefault((kind, name.ToString(), themeType));
}

public class Font : Resource
{
    internal Font() { }
    // No fonts are rasterised: a glyph is taken as 0.55 of the size wide, a line as 1.4 of it high.
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
        => Estimate(text, fontSize);

    internal static Vector2 Estimate(string text, int fontSize)
    {
        var lines = (text ?? "").Split('\n');
        return new Vector2(lines.Max(l => l.Length) * fontSize * 0.55f, lines.Length * fontSize * 1.4f);
    }
}

public class FontFile : Font { }

public class FontVariation : Font
{
    public Font BaseFont { get; set; }
    public Godot.Collections.Dictionary OpentypeFeatures { get; set; } = new();
}

public class Material : Resource { }

public class Shader : Resource { public string Code { get; set; } = ""; }

public class ShaderMaterial : Material
{
    private readonly Dictionary<string, Variant> _parameters = new();
    public Shader Shader { get; set; }
    public void SetShaderParameter(StringName param, Variant value) => _parameters[param.ToString()] = value;
}

public class InputEvent : Resource
{
    internal InputEvent() { }
    /// <summary>
    /// Always false in this stub, whatever the event, unlike Godot, which checks the event against
    /// the action's input map entries.
    /// </summary>
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) => false;
}

public class InputEventMouseButton : InputEvent
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}
