/*
 * A Button that works as a dropdown: it keeps a list of row strings, shows the chosen row as its
 * own text, and on press opens a BlurMenu listing the rows instead of Godot's native popup.
 * Choosing a row calls Select and then raises ItemSelected with that index. The close callback
 * given to the menu clears _menu, so the next press opens the list again.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ObmeLio.UI;

/// <summary>
/// An Options dropdown rendered through the blur menu in place of Godot's native popup.
/// </summary>
public partial class VersionSelect : Button
{
    /// <summary>
    /// Non-null only while the list is open, because the close callback passed to BlurMenu.Open
    /// sets it back to null.
    /// </summary>
    private BlurMenu _menu;
    private readonly List<string> _items = new();

    public int Selected { get; private set; } = -1;
    public event Action<long> ItemSelected;

    public VersionSelect()
    {
        Alignment = HorizontalAlignment.Left;
        IconAlignment = HorizontalAlignment.Right;
        FocusMode = FocusModeEnum.None;
        LauncherTheme.Select(this);
        Pressed += Toggle;
    }

    public void Clear() { _items.Clear(); Selected = -1; Text = ""; }
    public void AddItem(string text) => _items.Add(text);

    /// <summary>Renames a row; the closed button follows when that row is chosen.</summary>
    public void SetItemText(int index, string text)
    {
        _items[index] = text;
        if (index == Selected) Text = text;
    }

    public void Select(int index)
    {
        Selected = index;
        // An out-of-range index such as -1 is still stored in Selected, but the button text is
        // blanked.
        Text = index >= 0 && index < _items.Count ? _items[index] : "";
    }

    public void ShowList()
    {
        if (_menu != null || _items.Count == 0) return;
        _menu = BlurMenu.Open(this, _items.ConvertAll(t => new BlurMenu.Item(t, true, "")),
            index => { Select(index); ItemSelected?.Invoke(index); },
            Selected, () => _menu = null);
    }

    public void CloseList() => _menu?.Close();

    private void Toggle()
    {
        if (_menu == null) ShowList();
        else CloseList();
    }

    public override void _ExitTree() => CloseList();

}
