// Stand-in for the console SDK sample's debug menu framework (IScreen, MenuStack, MenuLayout, OnScreenLog):
// a keyboard-driven list menu. Up/Down arrows move the selection, Return chooses the selected item,
// Escape or Backspace chooses the item named "Back"; the owner's Process draws the items every GUI pass.
using System.Collections.Generic;
using UnityEngine;

public interface IScreen
{
    void Process(MenuStack stack);
}

public class MenuStack
{
    readonly List<MenuLayout> _menus = new List<MenuLayout>();

    public void SetMenu(MenuLayout menu)
    {
        _menus.Clear();
        _menus.Add(menu);
    }

    public MenuLayout GetMenu()
    {
        return _menus.Count > 0 ? _menus[_menus.Count - 1] : null;
    }

    public void PushMenu(MenuLayout menu)
    {
        _menus.Add(menu);
    }

    // The first menu stays.
    public void PopMenu()
    {
        if (_menus.Count > 1)
            _menus.RemoveAt(_menus.Count - 1);
    }
}

public class MenuLayout
{
    readonly IScreen _owner;
    readonly int _itemWidth;
    readonly int _fontSize;
    int _selected;
    int _itemCount;
    int _counted;
    bool _choose;
    bool _back;

    public MenuLayout(IScreen owner, int itemWidth, int fontSize)
    {
        _owner = owner;
        _itemWidth = itemWidth;
        _fontSize = fontSize;
    }

    public IScreen GetOwner()
    {
        return _owner;
    }

    // Starts a pass over the items.
    public void DoLayout()
    {
        if (_counted > 0)
            _itemCount = _counted;
        _counted = 0;
        _selected = Mathf.Clamp(_selected, 0, Mathf.Max(0, _itemCount - 1));
    }

    // True once when this item is chosen (enabled items only).
    public bool AddItem(string name, bool enabled)
    {
        int index = _counted++;
        _itemCount = Mathf.Max(_itemCount, _counted);
        GUI.Label(new Rect(0, index * (_fontSize + 6), _itemWidth, _fontSize + 6), (index == _selected ? "> " : "  ") + name);
        if (!enabled)
            return false;
        if (_choose && index == _selected)
        {
            _choose = false;
            return true;
        }
        if (_back && name == "Back")
        {
            _back = false;
            return true;
        }
        return false;
    }

    // Reads this frame's keys; a choice that the last pass over the items did not take is dropped.
    public void HandleInput()
    {
        _choose = _back = false;
        if (_itemCount > 0)
        {
            if (Input.GetKeyDown(KeyCode.UpArrow))
                _selected = (_selected + _itemCount - 1) % _itemCount;
            if (Input.GetKeyDown(KeyCode.DownArrow))
                _selected = (_selected + 1) % _itemCount;
        }
        if (Input.GetKeyDown(KeyCode.Return))
            _choose = true;
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace))
            _back = true;
    }
}

public static class OnScreenLog
{
    const int MaxLines = 40;
    static readonly List<string> s_lines = new List<string>();

    // The lines shown on screen, oldest dropped first.
    public static void Add(string msg)
    {
        s_lines.Add(msg);
        if (s_lines.Count > MaxLines)
            s_lines.RemoveAt(0);
    }
}
