using System.Linq;
using Godot;

namespace ObmeLio.UI;

/// <summary>A download/install progress line: "Downloading 00%", "0000.0 MB of 000.0 GB", "0000.0 MB/s", "about
/// 000 h 00 min left". Each field gets a fixed-width column and tabular figures, so ticking digits and the header
/// jumping between MB/GB/KB/h/min never shift or stretch the text, and the whole line keeps one height.</summary>
public partial class TransferLine : HBoxContainer
{
    private readonly Label _percent;
    private readonly Label _amount;
    private readonly Label _speed;
    private readonly Label _left;

    public TransferLine()
    {
        MouseFilter = MouseFilterEnum.Pass;
        AddThemeConstantOverride("separation", 20);

        var ts = TextServerManager.Singleton.GetPrimaryInterface();
        // Tabular figures give every digit the same width, so changing numbers don't move the
        // text.
        var font = new FontVariation { BaseFont = LauncherTheme.Body, OpentypeFeatures = new Godot.Collections.Dictionary { { ts.NameToTag("tnum"), 1 } } };

        Label Make(string[] widest)
        {
            // Text wider than the widest sample is clipped rather than widening the column.
            var label = new Label { MouseFilter = MouseFilterEnum.Pass, ClipText = true };
            label.AddThemeFontOverride("font", font);
            // Measured at size 16, so the column fits only if the labels draw at that size.
            var width = widest.Max(text => font.GetStringSize(text, fontSize: 16).X);
            label.CustomMinimumSize = new Vector2(Mathf.Ceil(width) + 2, 0);
            AddChild(label);
            return label;
        }

        _percent = Make(["Downloading 100%"]);
        _amount = Make(["0000.0 MB of 000.0 GB", "000.0 GB of 000.0 GB", "0000 KB of 0000.0 MB"]);
        _speed = Make(["0000.0 MB/s", "0000 KB/s", "000.0 GB/s"]);
        _left = Make(["less than a minute left", "about 000 h 00 min left", "about 00 min left"]);
        Visible = false;
    }

    public void Show(double percent, string amount, string speed, string left)
    {
        // Rounds to a whole percent, so 99.6 shows as 100%.
        _percent.Text = $"Downloading {percent:0}%";
        _amount.Text = amount;
        _speed.Text = speed;
        _left.Text = left;
        Visible = true;
    }
}
