// Stand-in for the game's UI screens and models: the options Controls page (XUiC_OptionsControls,
// XUiC_OptionsControlsBase and its binding rows, XUiC_TabSelector), the item assemble screen with
// its cosmetic-slot grids (XUiC_AssembleWindowGroup, XUiC_AssembleWindow,
// XUiC_ItemCosmeticStackGrid, XUiC_ItemCosmeticStack, XUiC_BasePartStack, XUiM_AssembleItem),
// the on-screen markers (XUiC_OnScreenIcons), the radial menu and the toolbelt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using InControl;
using UnityEngine;

// ===== options > controls =====

// The controls page: keeps what the game's own keys were when it opened, so a close without a
// save puts them back.
public class XUiC_OptionsControlsBase : XUiController
{
    // One row of a tab: an action, its name and its keys.
    public class XUiC_BindingEntry : XUiController
    {
        public XUiC_BindingEntry(string _id) : base(_id)
        {
        }

        public PlayerAction Action { get; set; }

        public string ActionText
        {
            get
            {
                if (Action == null)
                {
                    return "";
                }
                PlayerActionData.ActionUserData d = Action.UserData as PlayerActionData.ActionUserData;
                return d != null ? Localization.Get(d.LocalizedName) : Action.Name;
            }
        }

        public string BindingText
        {
            get
            {
                if (Action == null)
                {
                    return "";
                }
                return string.Join(", ", Action.Bindings.Select(b => b.Name));
            }
        }

        // Binds the row's action to one key, as the page does when a key is pressed on the row.
        public bool Rebind(Key _key)
        {
            PlayerActionData.ActionUserData d = Action != null ? Action.UserData as PlayerActionData.ActionUserData : null;
            if (Action == null || (d != null && !d.allowRebind))
            {
                return false;
            }
            Action.ClearBindings();
            Action.AddBinding(new KeyBindingSource(_key));
            return true;
        }
    }

    readonly List<KeyValuePair<PlayerActionSet, string>> snapshot = new List<KeyValuePair<PlayerActionSet, string>>();

    public XUiC_OptionsControlsBase(string _id) : base(_id)
    {
    }

    // The game's own action sets that the page shows.
    protected List<PlayerActionSet> GameSets()
    {
        List<PlayerActionSet> sets = new List<PlayerActionSet>();
        PlayerActionsLocal p = xui != null && xui.playerUI != null ? xui.playerUI.playerInput : null;
        if (p != null)
        {
            sets.Add(p);
            sets.Add(p.VehicleActions);
            sets.Add(p.PermanentActions);
        }
        return sets;
    }

    void TakeSnapshot()
    {
        snapshot.Clear();
        foreach (PlayerActionSet s in GameSets())
        {
            snapshot.Add(new KeyValuePair<PlayerActionSet, string>(s, s.Save()));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnOpen()
    {
        TakeSnapshot();
        base.OnOpen();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnClose()
    {
        foreach (KeyValuePair<PlayerActionSet, string> s in snapshot)
        {
            s.Key.Load(s.Value);
        }
        base.OnClose();
    }

    // The page's save button.
    public void SaveChanges()
    {
        afterChangesSaved();
    }

    // What is bound now is what a close keeps.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void afterChangesSaved()
    {
        TakeSnapshot();
    }
}

// The controls page with its tabs: tab 0 holds the general settings, the later tabs the game's
// key blocks, one tab per action tab.
public class XUiC_OptionsControls : XUiC_OptionsControlsBase
{
    public const int TabCount = 6;
    public const int RowsPerTab = 32;

    public XUiC_TabSelector TabSelector;

    public XUiC_OptionsControls(string _id) : base(_id)
    {
    }

    internal void Build()
    {
        TabSelector = AddChild(new XUiC_TabSelector("tabs"));
        for (int t = 0; t < TabCount; t++)
        {
            XUiC_TabSelectorTab tab = TabSelector.AddChild(new XUiC_TabSelectorTab("tab" + t));
            if (t == 0)
            {
                tab.Caption = "General";
                continue;
            }
            for (int r = 0; r < RowsPerTab; r++)
            {
                tab.AddChild(new XUiC_BindingEntry("binding" + r));
            }
        }
    }

    public override void OnOpen()
    {
        createControlsEntries();
        base.OnOpen();
    }

    // Fills the tabs from 1 on with the game's actions: one tab per action tab (by priority), the
    // groups in priority order with a blank row between groups.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void createControlsEntries()
    {
        XUiC_TabSelectorTab[] tabs = TabSelector.Tabs;
        for (int t = 1; t < tabs.Length; t++)
        {
            TabSelector.SetTabCaption(t, "");
            foreach (XUiC_BindingEntry row in tabs[t].GetChildControllers<XUiC_BindingEntry>(""))
            {
                row.Action = null;
            }
        }
        List<KeyValuePair<PlayerAction, PlayerActionData.ActionUserData>> shown = new List<KeyValuePair<PlayerAction, PlayerActionData.ActionUserData>>();
        foreach (PlayerActionSet s in GameSets())
        {
            foreach (PlayerAction a in s.Actions)
            {
                PlayerActionData.ActionUserData d = a.UserData as PlayerActionData.ActionUserData;
                if (d != null && !d.doNotDisplay && d.actionGroup != null && d.actionGroup.actionTab != null)
                {
                    shown.Add(new KeyValuePair<PlayerAction, PlayerActionData.ActionUserData>(a, d));
                }
            }
        }
        int idx = 1;
        foreach (var byTab in shown.GroupBy(x => x.Value.actionGroup.actionTab).OrderBy(g => g.Key.tabPriority))
        {
            if (idx >= tabs.Length)
            {
                break;
            }
            TabSelector.SetTabCaption(idx, Localization.Get(byTab.Key.tabNameKey));
            XUiC_BindingEntry[] rows = tabs[idx].GetChildControllers<XUiC_BindingEntry>("");
            int n = 0;
            PlayerActionData.ActionGroup last = null;
            foreach (var e in byTab.OrderBy(x => x.Value.actionGroup.groupPriority))
            {
                PlayerActionData.ActionGroup grp = e.Value.actionGroup;
                if (last != null && grp != last && n < rows.Length)
                {
                    n++;
                }
                last = grp;
                if (n < rows.Length)
                {
                    rows[n].Action = e.Key;
                    n++;
                }
            }
            idx++;
        }
    }
}

public class XUiC_TabSelector : XUiController
{
    public XUiC_TabSelector(string _id) : base(_id)
    {
    }

    public XUiC_TabSelectorTab[] Tabs
    {
        get { return GetChildControllers<XUiC_TabSelectorTab>(""); }
    }

    public XUiC_TabSelectorTab GetTab(int _index)
    {
        XUiC_TabSelectorTab[] tabs = Tabs;
        return _index >= 0 && _index < tabs.Length ? tabs[_index] : null;
    }

    public void SetTabCaption(int _index, string _caption)
    {
        XUiC_TabSelectorTab tab = GetTab(_index);
        if (tab != null)
        {
            tab.Caption = _caption;
        }
    }
}

public class XUiC_TabSelectorTab : XUiController
{
    public string Caption = "";

    public XUiC_TabSelectorTab(string _id) : base(_id)
    {
    }
}

// ===== item assemble screen and cosmetic slots =====

// One part cell: holds a stack; a change is reported to whoever listens (the grid).
public class XUiC_BasePartStack : XUiController
{
    ItemStack itemStack;

    public int SlotNumber { get; set; }

    public event Action<int, ItemStack> SlotChangedEvent;

    public XUiC_BasePartStack(string _id) : base(_id)
    {
    }

    public ItemStack ItemStack
    {
        get { return itemStack ?? ItemStack.Empty; }
        set
        {
            itemStack = value;
            if (SlotChangedEvent != null)
            {
                SlotChangedEvent(SlotNumber, ItemStack);
            }
        }
    }

    // Shows a stack without reporting a change (the grid filling its cells).
    internal void SetShown(ItemStack _stack)
    {
        itemStack = _stack;
    }

    // A cell takes an empty stack, or a modifier that the item open on the screen can wear.
    public virtual bool CanSwap(ItemStack stack)
    {
        if (stack == null || stack.IsEmpty())
        {
            return true;
        }
        ItemStack host = xui != null && xui.AssembleItem != null ? xui.AssembleItem.CurrentItem : null;
        if (host == null || host.IsEmpty() || stack.itemValue == null)
        {
            return false;
        }
        ItemClassModifier m = stack.itemValue.ItemClass as ItemClassModifier;
        ItemClass hc = host.itemValue.ItemClass;
        return m != null && hc != null && hc.HasAnyTags(m.InstallableTags) && !hc.HasAnyTags(m.DisallowedTags);
    }

    // A drop of a stack on the cell.
    public bool SwapItem(ItemStack _stack)
    {
        if (!CanSwap(_stack))
        {
            return false;
        }
        ItemStack = _stack;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool GetBindingValueInternal(ref string value, string bindingName)
    {
        ItemStack s = ItemStack;
        bool empty = s == null || s.IsEmpty() || s.itemValue == null || s.itemValue.ItemClass == null;
        switch (bindingName)
        {
            case "itemname":
                value = empty ? "" : Localization.Get(s.itemValue.ItemClass.Name);
                return true;
            case "itemcount":
                value = empty ? "" : s.count.ToString();
                return true;
            case "hasitem":
                value = empty ? "false" : "true";
                return true;
        }
        return base.GetBindingValueInternal(ref value, bindingName);
    }
}

// A cosmetic slot of the open item.
public class XUiC_ItemCosmeticStack : XUiC_BasePartStack
{
    public XUiC_ItemCosmeticStack(string _id) : base(_id)
    {
    }

    // Only slots the open item has take a part.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CanSwap(ItemStack stack)
    {
        ItemStack host = xui != null && xui.AssembleItem != null ? xui.AssembleItem.CurrentItem : null;
        if (host == null || host.itemValue == null || SlotNumber >= host.itemValue.CosmeticModCount)
        {
            return false;
        }
        return base.CanSwap(stack);
    }
}

// The grid of cosmetic slots for the open item: one cell per slot, cells past the item's slot
// count hidden; a changed cell is written into the item.
public class XUiC_ItemCosmeticStackGrid : XUiController
{
    public const int Cells = 16;

    ItemStack currentItem;
    readonly List<XUiC_ItemCosmeticStack> cells = new List<XUiC_ItemCosmeticStack>();

    // The texts of the labels each cell shows, as the window's XML lays them out ("{name}" is the
    // cell's binding of that name).
    public readonly List<string> CellLabels = new List<string>();

    public XUiC_AssembleWindow AssembleWindow;

    public XUiC_ItemCosmeticStackGrid(string _id) : base(_id)
    {
        for (int i = 0; i < Cells; i++)
        {
            XUiC_ItemCosmeticStack c = AddChild(new XUiC_ItemCosmeticStack("cosmetic" + i));
            c.SlotNumber = i;
            c.SlotChangedEvent += HandleSlotChangedEvent;
            cells.Add(c);
        }
    }

    public ItemStack CurrentItem
    {
        get { return currentItem; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            currentItem = value;
            ItemValue iv = value != null ? value.itemValue : null;
            int count = iv != null ? iv.CosmeticModCount : 0;
            foreach (XUiC_ItemCosmeticStack c in cells)
            {
                ItemValue mv = c.SlotNumber < count ? iv.GetCosmeticMod(c.SlotNumber) : null;
                c.SetShown(mv != null && !mv.IsEmpty() ? new ItemStack(mv.Clone(), 1) : ItemStack.Empty);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update(float _dt)
    {
        int count = currentItem != null && currentItem.itemValue != null ? currentItem.itemValue.CosmeticModCount : 0;
        foreach (XUiC_ItemCosmeticStack c in cells)
        {
            c.ViewComponent.IsVisible = c.SlotNumber < count;
        }
        base.Update(_dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleSlotChangedEvent(int slotNumber, ItemStack stack)
    {
        if (currentItem == null || currentItem.itemValue == null)
        {
            return;
        }
        ItemValue iv = currentItem.itemValue;
        if (slotNumber < 0 || slotNumber >= iv.CosmeticModCount)
        {
            return;
        }
        iv.SetCosmeticMod(slotNumber, stack == null || stack.IsEmpty() ? ItemStack.Empty.itemValue.Clone() : stack.itemValue.Clone());
        if (AssembleWindow != null)
        {
            AssembleWindow.ItemStack = currentItem;
            AssembleWindow.OnChanged();
        }
    }
}

// The assemble window: shows the open item in the game's own cosmetic grid.
public class XUiC_AssembleWindow : XUiController
{
    public ItemStack ItemStack { get; set; }

    public XUiC_AssembleWindow(string _id) : base(_id)
    {
    }

    public void OnChanged()
    {
        XUiC_ItemCosmeticStackGrid grid = GetChildById("cosmeticparts") as XUiC_ItemCosmeticStackGrid;
        if (grid != null)
        {
            grid.AssembleWindow = this;
            grid.CurrentItem = ItemStack;
        }
    }
}

// The assemble screen's window group; setting its stack opens that item on the screen.
public class XUiC_AssembleWindowGroup : XUiController
{
    ItemStack itemStack;

    public XUiC_AssembleWindowGroup(string _id) : base(_id)
    {
    }

    public static XUiC_AssembleWindowGroup GetWindowGroup(XUi _xui)
    {
        return _xui != null ? _xui.GetChildByType<XUiC_AssembleWindowGroup>() : null;
    }

    public ItemStack ItemStack
    {
        get { return itemStack; }
        set
        {
            itemStack = value;
            if (xui != null && xui.AssembleItem != null)
            {
                xui.AssembleItem.CurrentItem = value;
            }
            XUiC_AssembleWindow w = GetChildByType<XUiC_AssembleWindow>();
            if (w != null)
            {
                w.ItemStack = value;
                w.OnChanged();
            }
        }
    }
}

// The assemble model: the item open on the screen and where it came from.
public class XUiM_AssembleItem
{
    public ItemStack CurrentItem;
    public XUiController CurrentItemStackController;
    public XUiController CurrentEquipmentStackController;
    public XUiC_AssembleWindow AssembleWindow;

    // Shows the open item again on the screen.
    public void RefreshAssembleItem()
    {
        if (AssembleWindow != null)
        {
            AssembleWindow.ItemStack = CurrentItem;
            AssembleWindow.OnChanged();
        }
    }

    // A shift-click of a part: it goes into the first empty cosmetic slot of the open item that
    // can wear it; one is used, the rest come back in _resultStack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddPartToItem(ItemStack _partStack, out ItemStack _resultStack)
    {
        _resultStack = _partStack;
        if (CurrentItem == null || CurrentItem.IsEmpty() || _partStack == null || _partStack.IsEmpty())
        {
            return false;
        }
        ItemClassModifier m = _partStack.itemValue.ItemClass as ItemClassModifier;
        ItemClass hc = CurrentItem.itemValue.ItemClass;
        if (m == null || hc == null || !hc.HasAnyTags(m.InstallableTags) || hc.HasAnyTags(m.DisallowedTags))
        {
            return false;
        }
        ItemValue iv = CurrentItem.itemValue;
        for (int slot = 0; slot < iv.CosmeticModCount; slot++)
        {
            ItemValue cur = iv.GetCosmeticMod(slot);
            if (cur != null && !cur.IsEmpty())
            {
                continue;
            }
            iv.SetCosmeticMod(slot, _partStack.itemValue.Clone());
            RefreshAssembleItem();
            ItemStack left = _partStack.Clone();
            left.count--;
            _resultStack = left.count > 0 ? left : ItemStack.Empty;
            return true;
        }
        return false;
    }
}

// ===== HUD =====

// The on-screen markers: each marks a place in the world and is placed on screen each frame
// from the player's camera.
public class XUiC_OnScreenIcons : XUiController
{
    public static bool ShowIcons = true;

    public List<OnScreenIcon> screenIconList = new List<OnScreenIcon>();

    public XUiC_OnScreenIcons(string _id) : base(_id)
    {
    }

    public class OnScreenIcon
    {
        public readonly string Name;
        public Vector3 WorldPosition;
        public Transform Transform;
        public bool ReadyForUnload;
        public int Depth;

        public OnScreenIcon(string _name, Vector3 _worldPosition, Transform _transform)
        {
            Name = _name;
            WorldPosition = _worldPosition;
            Transform = _transform;
        }

        // Places the marker: shown when it lies ahead of the camera, at its screen point shifted
        // by _screenOffset (minus half the screen puts the origin at the centre).
        public void Update(Vector3 _screenOffset, Vector3 _playerPosition, Vector3 _cameraForward, XUi _xui, ref int _depth)
        {
            if (Transform == null)
            {
                return;
            }
            bool show = ShowIcons && !ReadyForUnload && Vector3.Dot(WorldPosition - _playerPosition, _cameraForward) > 0f;
            if (show)
            {
                Camera cam = null;
                if (_xui != null && _xui.playerUI != null && _xui.playerUI.entityPlayer != null)
                {
                    cam = _xui.playerUI.entityPlayer.playerCamera;
                }
                if (cam == null)
                {
                    cam = Camera.main;
                }
                Vector3 sp = cam != null ? cam.WorldToScreenPoint(WorldPosition) : Vector3.zero;
                Transform.localPosition = new Vector3(sp.x + _screenOffset.x, sp.y + _screenOffset.y, 0f);
                Depth = _depth;
                _depth++;
            }
            if (Transform.gameObject.activeSelf != show)
            {
                Transform.gameObject.SetActive(show);
            }
        }
    }

    // A new marker at a place in the world.
    public OnScreenIcon AddIcon(string _name, Vector3 _worldPosition)
    {
        GameObject go = new GameObject("icon " + _name);
        if (xui != null)
        {
            go.transform.SetParent(xui.transform, false);
        }
        OnScreenIcon icon = new OnScreenIcon(_name, _worldPosition, go.transform);
        screenIconList.Add(icon);
        return icon;
    }

    public override void Update(float _dt)
    {
        for (int i = screenIconList.Count - 1; i >= 0; i--)
        {
            OnScreenIcon icon = screenIconList[i];
            if (icon.ReadyForUnload)
            {
                if (icon.Transform != null)
                {
                    UnityEngine.Object.Destroy(icon.Transform.gameObject);
                }
                screenIconList.RemoveAt(i);
            }
        }
        EntityPlayerLocal p = xui != null && xui.playerUI != null ? xui.playerUI.entityPlayer : null;
        if (ShowIcons && p != null && ViewComponent != null)
        {
            Camera cam = p.playerCamera != null ? p.playerCamera : Camera.main;
            if (cam != null)
            {
                Vector3 offset = new Vector3(-ViewComponent.Size.x * 0.5f, -ViewComponent.Size.y * 0.5f, 0f);
                int depth = 300;
                for (int i = screenIconList.Count - 1; i >= 0; i--)
                {
                    screenIconList[i].Update(offset, p.GetPosition(), cam.transform.forward, xui, ref depth);
                }
            }
        }
        base.Update(_dt);
    }
}

// The radial menu (e.g. ammo choice of a held gun).
public class XUiC_Radial : XUiController
{
    public XUiC_Radial(string _id) : base(_id)
    {
    }

    public void Open()
    {
        if (xui != null && xui.playerUI != null)
        {
            xui.playerUI.windowManager.Open(XUi.RadialGroup, true);
        }
    }

    public void Close()
    {
        if (xui != null && xui.playerUI != null)
        {
            xui.playerUI.windowManager.Close(XUi.RadialGroup);
        }
    }
}

// The toolbelt: the number keys pick its slots; with Shift the next row of the inventory.
public class XUiC_Toolbelt : XUiController
{
    public const int SlotsPerRow = 10;

    public XUiC_Toolbelt(string _id) : base(_id)
    {
    }

    public int ResolveShortcutSlot(int _slot, bool _shift)
    {
        if (_slot < 0 || _slot >= SlotsPerRow)
        {
            return -1;
        }
        if (!_shift)
        {
            return _slot;
        }
        EntityPlayerLocal p = xui != null && xui.playerUI != null ? xui.playerUI.entityPlayer : null;
        int slots = p != null && p.inventory != null ? p.inventory.Length : SlotsPerRow;
        int s = _slot + SlotsPerRow;
        return s < slots ? s : -1;
    }
}
