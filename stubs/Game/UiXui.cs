// Stand-in for the game's UI frame: LocalPlayerUI (one per local player), XUi (the player's
// window groups, ticked every frame), XUiController/XUiView (the controller tree and its views),
// XUiWindowGroup, GUIWindowManager (opening and closing window groups), NGUIFont, XUiFromXml (the
// global style entries and what mods append to the windows) and Localization.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;

// What a controller shows: its id, whether it is visible and its size on screen.
public class XUiView
{
    public string ID { get; }
    public bool IsVisible { get; set; } = true;
    public Vector2 Size { get; set; }

    public XUiView(string _id)
    {
        ID = _id;
    }
}

// One node of a window's controller tree.
public class XUiController
{
    readonly List<XUiController> children = new List<XUiController>();

    public XUi xui;

    public XUiController Parent { get; private set; }

    public XUiView ViewComponent { get; set; }

    public bool IsOpen { get; private set; }

    public XUiController()
    {
    }

    public XUiController(string _id)
    {
        ViewComponent = new XUiView(_id);
    }

    public IList<XUiController> Children
    {
        get { return children.AsReadOnly(); }
    }

    // Hangs a child under this controller (as the window's XML does).
    public T AddChild<T>(T _child) where T : XUiController
    {
        _child.Parent = this;
        _child.SetXui(xui);
        children.Add(_child);
        return _child;
    }

    void SetXui(XUi _xui)
    {
        xui = _xui;
        foreach (XUiController c in children)
        {
            c.SetXui(_xui);
        }
    }

    // The first descendant (depth first) whose view has this id.
    public XUiController GetChildById(string _id)
    {
        foreach (XUiController c in children)
        {
            if (c.ViewComponent != null && c.ViewComponent.ID == _id)
            {
                return c;
            }
            XUiController d = c.GetChildById(_id);
            if (d != null)
            {
                return d;
            }
        }
        return null;
    }

    // Every descendant of type T, depth first; an empty id takes all, otherwise only those whose
    // view has that id.
    public T[] GetChildControllers<T>(string _id) where T : XUiController
    {
        List<T> found = new List<T>();
        Collect(found, _id);
        return found.ToArray();
    }

    void Collect<T>(List<T> _found, string _id) where T : XUiController
    {
        foreach (XUiController c in children)
        {
            T t = c as T;
            if (t != null && (string.IsNullOrEmpty(_id) || (c.ViewComponent != null && c.ViewComponent.ID == _id)))
            {
                _found.Add(t);
            }
            c.Collect(_found, _id);
        }
    }

    public T GetChildByType<T>() where T : XUiController
    {
        foreach (XUiController c in children)
        {
            T t = c as T;
            if (t != null)
            {
                return t;
            }
            t = c.GetChildByType<T>();
            if (t != null)
            {
                return t;
            }
        }
        return null;
    }

    public virtual void Update(float _dt)
    {
        foreach (XUiController c in children.ToArray())
        {
            c.Update(_dt);
        }
    }

    public virtual void OnOpen()
    {
        IsOpen = true;
        foreach (XUiController c in children.ToArray())
        {
            c.OnOpen();
        }
    }

    public virtual void OnClose()
    {
        IsOpen = false;
        foreach (XUiController c in children.ToArray())
        {
            c.OnClose();
        }
    }

    // Fills value for a binding name used in the window's XML; false when the name is not known.
    public virtual bool GetBindingValueInternal(ref string value, string bindingName)
    {
        return false;
    }
}

// A named group of windows that opens and closes as one.
public class XUiWindowGroup
{
    public readonly string ID;
    public readonly XUiController Controller;
    public readonly bool HasTextInput;
    public bool isModal;

    public XUiWindowGroup(string _id, XUiController _controller, bool _hasTextInput)
    {
        ID = _id;
        Controller = _controller;
        HasTextInput = _hasTextInput;
    }

    public bool IsOpen
    {
        get { return Controller.IsOpen; }
    }
}

// Opens and closes the window groups of one player's XUi.
public class GUIWindowManager
{
    readonly XUi xui;

    public GUIWindowManager(XUi _xui)
    {
        xui = _xui;
    }

    public void Open(string _windowGroupName, bool _bModal)
    {
        XUiWindowGroup g = xui.GetWindowGroup(_windowGroupName);
        if (g == null || g.IsOpen)
        {
            return;
        }
        g.isModal = _bModal;
        g.Controller.OnOpen();
    }

    public void Close(string _windowGroupName)
    {
        XUiWindowGroup g = xui.GetWindowGroup(_windowGroupName);
        if (g == null || !g.IsOpen)
        {
            return;
        }
        g.Controller.OnClose();
    }

    public bool IsWindowOpen(string _windowGroupName)
    {
        XUiWindowGroup g = xui.GetWindowGroup(_windowGroupName);
        return g != null && g.IsOpen;
    }

    public bool IsModalWindowOpen()
    {
        foreach (XUiWindowGroup g in xui.WindowGroups)
        {
            if (g.IsOpen && g.isModal)
            {
                return true;
            }
        }
        return false;
    }

    // True while an open window takes typed text (the chat).
    public bool IsInputActive()
    {
        foreach (XUiWindowGroup g in xui.WindowGroups)
        {
            if (g.IsOpen && g.HasTextInput)
            {
                return true;
            }
        }
        return false;
    }

    // The HUD shows while its window group is open.
    public bool IsHUDEnabled()
    {
        return IsWindowOpen(XUi.HudGroup);
    }
}

// A font of the UI atlas.
public class NGUIFont
{
    public readonly string name;
    public Font dynamicFont;

    public NGUIFont(string _name, Font _dynamicFont)
    {
        name = _name;
        dynamicFont = _dynamicFont;
    }
}

// One player's UI: the window groups, the assemble model and the fonts.
public class XUi : MonoBehaviour
{
    public const string HudGroup = "hud";
    public const string ChatGroup = "chat";
    public const string RadialGroup = "radial";
    public const string OptionsControlsGroup = "optionsControls";
    public const string AssembleGroup = "assemble";

    readonly List<XUiWindowGroup> groups = new List<XUiWindowGroup>();
    readonly Dictionary<string, NGUIFont> fonts = new Dictionary<string, NGUIFont>();

    public LocalPlayerUI playerUI;
    public XUiM_AssembleItem AssembleItem;
    public XUiC_OnScreenIcons OnScreenIconsWindow;
    public XUiC_Radial RadialWindow;

    internal IEnumerable<XUiWindowGroup> WindowGroups
    {
        get { return groups; }
    }

    public XUiWindowGroup GetWindowGroup(string _id)
    {
        return groups.Find(g => g.ID == _id);
    }

    // Builds the window groups (what the game reads from its window XML) and opens the HUD.
    internal void Init(LocalPlayerUI _ui)
    {
        playerUI = _ui;
        fonts["ReferenceFont"] = new NGUIFont("ReferenceFont", null);
        AssembleItem = new XUiM_AssembleItem();

        XUiController hud = Root("windowHud");
        hud.AddChild(new XUiC_Toolbelt("toolbelt"));
        OnScreenIconsWindow = hud.AddChild(new XUiC_OnScreenIcons("onScreenIcons"));
        OnScreenIconsWindow.ViewComponent.Size = new Vector2(Screen.width, Screen.height);
        groups.Add(new XUiWindowGroup(HudGroup, hud, false));

        groups.Add(new XUiWindowGroup(ChatGroup, Root("windowChat"), true));

        RadialWindow = new XUiC_Radial("radial");
        RadialWindow.xui = this;
        groups.Add(new XUiWindowGroup(RadialGroup, RadialWindow, false));

        XUiC_OptionsControls options = new XUiC_OptionsControls("optionsControls");
        options.xui = this;
        options.Build();
        groups.Add(new XUiWindowGroup(OptionsControlsGroup, options, false));

        XUiC_AssembleWindowGroup assemble = new XUiC_AssembleWindowGroup("assemble");
        assemble.xui = this;
        XUiC_AssembleWindow window = assemble.AddChild(new XUiC_AssembleWindow("windowAssemble"));
        // The game's own cosmetic grid.
        window.AddChild(new XUiC_ItemCosmeticStackGrid("cosmeticparts"));
        AssembleItem.AssembleWindow = window;
        groups.Add(new XUiWindowGroup(AssembleGroup, assemble, false));

        // What the mods' windows.xml files append to these windows.
        XUiFromXml.AddWindows(this);

        _ui.windowManager.Open(HudGroup, false);
    }

    XUiController Root(string _id)
    {
        XUiController c = new XUiController(_id);
        c.xui = this;
        return c;
    }

    public T GetChildByType<T>() where T : XUiController
    {
        foreach (XUiWindowGroup g in groups)
        {
            T t = g.Controller as T;
            if (t == null)
            {
                t = g.Controller.GetChildByType<T>();
            }
            if (t != null)
            {
                return t;
            }
        }
        return null;
    }

    public NGUIFont GetUIFontByName(string _name, bool _showWarning)
    {
        NGUIFont f;
        if (_name != null && fonts.TryGetValue(_name, out f))
        {
            return f;
        }
        if (_showWarning)
        {
            Log.Warning("XUi font not found: " + _name);
        }
        return null;
    }

    // Open windows update once a frame.
    void Update()
    {
        foreach (XUiWindowGroup g in groups.ToArray())
        {
            if (g.IsOpen)
            {
                g.Controller.Update(Time.deltaTime);
            }
        }
    }
}

// The UI of one local player.
public class LocalPlayerUI : MonoBehaviour
{
    static readonly List<LocalPlayerUI> all = new List<LocalPlayerUI>();

    public EntityPlayerLocal entityPlayer;
    public XUi xui;
    public GUIWindowManager windowManager;
    public PlayerActionsLocal playerInput;
    public ActionSetManager ActionSetManager;

    // The first player's UI (the one this process plays).
    public static LocalPlayerUI primaryUI
    {
        get { return all.Count > 0 ? all[0] : null; }
    }

    // Makes the UI for a local player that plays with the given action sets: its own set and
    // the vehicle set are switched on, the permanent set stays on.
    public static LocalPlayerUI Create(EntityPlayerLocal _entityPlayer, PlayerActionsLocal _playerInput)
    {
        GameObject go = new GameObject("LocalPlayerUI");
        LocalPlayerUI ui = go.AddComponent<LocalPlayerUI>();
        ui.entityPlayer = _entityPlayer;
        ui.playerInput = _playerInput;
        ui.ActionSetManager = new ActionSetManager();
        if (_playerInput != null)
        {
            ui.ActionSetManager.Insert(_playerInput, 0, null);
            ui.ActionSetManager.Insert(_playerInput.VehicleActions, 1, null);
        }
        ui.xui = go.AddComponent<XUi>();
        ui.windowManager = new GUIWindowManager(ui.xui);
        ui.xui.Init(ui);
        return ui;
    }

    void Awake()
    {
        all.Add(this);
    }

    void OnDestroy()
    {
        all.Remove(this);
    }

    public static LocalPlayerUI GetUIForPlayer(EntityPlayerLocal _entityPlayer)
    {
        if (_entityPlayer == null)
        {
            return null;
        }
        foreach (LocalPlayerUI ui in all)
        {
            if (ui.entityPlayer == _entityPlayer)
            {
                return ui;
            }
        }
        return null;
    }

    public static LocalPlayerUI GetUIForPrimaryPlayer()
    {
        return primaryUI;
    }
}

// The style entries of the UI's XML; "global" holds the entries every window can use.
public static class XUiFromXml
{
    public class StyleEntryData
    {
        public readonly string Name;
        public readonly string Value;

        public StyleEntryData(string _name, string _value)
        {
            Name = _name;
            Value = _value;
        }
    }

    public class StyleData
    {
        public readonly string Name;
        public readonly Dictionary<string, StyleEntryData> StyleEntries = new Dictionary<string, StyleEntryData>();

        public StyleData(string _name)
        {
            Name = _name;
        }
    }

    public static Dictionary<string, StyleData> styles = new Dictionary<string, StyleData>();

    // What the mods' windows files append, in load order: the window's name and the element.
    static readonly List<KeyValuePair<string, XmlElement>> appends = new List<KeyValuePair<string, XmlElement>>();

    // Reads a styles file: <styles><global><style_entry name="N" value="V"/></global></styles>;
    // each child of the root is a style by its element name, later files add to or replace entries.
    public static void LoadStyles(string _path)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(_path);
        foreach (XmlNode n in doc.DocumentElement.ChildNodes)
        {
            XmlElement style = n as XmlElement;
            if (style == null)
            {
                continue;
            }
            StyleData data;
            if (!styles.TryGetValue(style.Name, out data))
            {
                data = new StyleData(style.Name);
                styles[style.Name] = data;
            }
            foreach (XmlNode e in style.ChildNodes)
            {
                XmlElement entry = e as XmlElement;
                if (entry == null || !entry.HasAttribute("name"))
                {
                    continue;
                }
                string name = entry.GetAttribute("name");
                data.StyleEntries[name] = new StyleEntryData(name, entry.GetAttribute("value"));
            }
        }
    }

    // Reads a mod's XUi/windows.xml: <configs><append xpath="/windows/window[@name='W']">...
    // </append></configs>; each child element of an append is laid out at the end of window W.
    public static void LoadWindows(string _path)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(_path);
        foreach (XmlNode n in doc.DocumentElement.ChildNodes)
        {
            XmlElement a = n as XmlElement;
            Match m = a != null && a.Name == "append" ? Regex.Match(a.GetAttribute("xpath"), @"^/windows/window\[@name='([^']+)'\]$") : Match.Empty;
            if (!m.Success)
            {
                continue;
            }
            foreach (XmlNode c in a.ChildNodes)
            {
                if (c is XmlElement)
                {
                    appends.Add(new KeyValuePair<string, XmlElement>(m.Groups[1].Value, (XmlElement)c));
                }
            }
        }
    }

    // Lays the appended elements into the player's windows (a window not found is reported).
    internal static void AddWindows(XUi _xui)
    {
        foreach (KeyValuePair<string, XmlElement> a in appends)
        {
            XUiController window = null;
            foreach (XUiWindowGroup g in _xui.WindowGroups)
            {
                window = g.Controller.ViewComponent != null && g.Controller.ViewComponent.ID == a.Key ? g.Controller : g.Controller.GetChildById(a.Key);
                if (window != null)
                {
                    break;
                }
            }
            if (window == null)
            {
                Log.Warning("XUi: no window " + a.Key + " to append " + a.Value.GetAttribute("name") + " to");
                continue;
            }
            window.AddChild(Make(a.Value));
        }
    }

    // A controller for an element, named by its name: controller="ItemCosmeticStackGrid" makes a
    // grid of cosmetic cells, whose cells show the texts of the labels below it; any other element
    // is a plain node with its child elements below it.
    static XUiController Make(XmlElement _e)
    {
        if (_e.GetAttribute("controller") == "ItemCosmeticStackGrid")
        {
            XUiC_ItemCosmeticStackGrid grid = new XUiC_ItemCosmeticStackGrid(_e.GetAttribute("name"));
            foreach (XmlElement l in _e.GetElementsByTagName("label"))
            {
                grid.CellLabels.Add(l.GetAttribute("text"));
            }
            return grid;
        }
        XUiController c = new XUiController(_e.GetAttribute("name"));
        foreach (XmlNode n in _e.ChildNodes)
        {
            if (n is XmlElement)
            {
                c.AddChild(Make((XmlElement)n));
            }
        }
        return c;
    }
}

// The game's text table: key -> text; a key with no text reads as itself.
public static class Localization
{
    static readonly Dictionary<string, string> texts = new Dictionary<string, string>();
    static readonly Dictionary<string, string> textsNoCase = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static string Get(string _key, bool _caseInsensitive = false, string _languageOverride = null)
    {
        if (string.IsNullOrEmpty(_key))
        {
            return _key;
        }
        string s;
        if (texts.TryGetValue(_key, out s) || (_caseInsensitive && textsNoCase.TryGetValue(_key, out s)))
        {
            return s;
        }
        return _key;
    }

    // Reads a mod's Config/Localization.txt: comma-separated, a header line naming the columns,
    // the key in the first and the text in the "english" column (quotes allowed around a field).
    public static void LoadCsv(string _path)
    {
        string[] lines = File.ReadAllLines(_path);
        if (lines.Length == 0)
        {
            return;
        }
        List<string> head = Split(lines[0]);
        int col = head.FindIndex(h => h.Trim().Equals("english", StringComparison.OrdinalIgnoreCase));
        if (col < 0)
        {
            col = head.Count - 1;
        }
        for (int i = 1; i < lines.Length; i++)
        {
            List<string> f = Split(lines[i]);
            if (f.Count <= col || f[0].Length == 0)
            {
                continue;
            }
            texts[f[0]] = f[col];
            textsNoCase[f[0]] = f[col];
        }
    }

    static List<string> Split(string _line)
    {
        List<string> fields = new List<string>();
        System.Text.StringBuilder b = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < _line.Length; i++)
        {
            char c = _line[i];
            if (c == '"')
            {
                if (quoted && i + 1 < _line.Length && _line[i + 1] == '"')
                {
                    b.Append('"');
                    i++;
                }
                else
                {
                    quoted = !quoted;
                }
            }
            else if (c == ',' && !quoted)
            {
                fields.Add(b.ToString());
                b.Clear();
            }
            else
            {
                b.Append(c);
            }
        }
        fields.Add(b.ToString());
        return fields;
    }
}
