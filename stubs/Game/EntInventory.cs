// Stand-in for the game's entity-side item holders: the backpack (Bag, also a vehicle's
// storage), the toolbelt (Inventory, with the held item), their common base, and the entity's
// buffs with their custom variables.
using System;
using System.Collections.Generic;
using UnityEngine;

public class InventoryBase
{
    protected ItemStack[] slots;

    public InventoryBase(int _slotCount)
    {
        SetSlotCount(_slotCount);
    }

    public void SetSlotCount(int _count)
    {
        ItemStack[] old = slots;
        slots = new ItemStack[_count];
        for (int i = 0; i < _count; i++)
        {
            slots[i] = old != null && i < old.Length ? old[i] : ItemStack.Empty.Clone();
        }
    }

    // Puts the stack on a stack of the same item first, then in an empty slot; true when it fit.
    public virtual bool AddItem(ItemStack _itemStack)
    {
        if (_itemStack == null || _itemStack.IsEmpty())
        {
            return false;
        }
        for (int i = 0; i < slots.Length; i++)
        {
            if (!slots[i].IsEmpty() && slots[i].itemValue.type == _itemStack.itemValue.type)
            {
                slots[i].count += _itemStack.count;
                OnChanged(i);
                return true;
            }
        }
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i].IsEmpty())
            {
                slots[i] = _itemStack.Clone();
                OnChanged(i);
                return true;
            }
        }
        return false;
    }

    public void PerformActionOnSlots(Action<ItemStack> _action)
    {
        for (int i = 0; i < slots.Length; i++)
        {
            _action(slots[i]);
        }
    }

    protected int CountOf(ItemValue _itemValue)
    {
        int n = 0;
        foreach (ItemStack s in slots)
        {
            if (!s.IsEmpty() && s.itemValue.type == _itemValue.type)
            {
                n += s.count;
            }
        }
        return n;
    }

    // Takes up to the count of the item away; returns how many were taken.
    protected int Take(ItemValue _itemValue, int _count, IList<ItemStack> _removedItems)
    {
        int taken = 0;
        for (int i = 0; i < slots.Length && taken < _count; i++)
        {
            ItemStack s = slots[i];
            if (s.IsEmpty() || s.itemValue.type != _itemValue.type)
            {
                continue;
            }
            int t = Mathf.Min(s.count, _count - taken);
            s.count -= t;
            taken += t;
            if (_removedItems != null)
            {
                _removedItems.Add(new ItemStack(s.itemValue.Clone(), t));
            }
            if (s.count <= 0)
            {
                slots[i] = ItemStack.Empty.Clone();
            }
            OnChanged(i);
        }
        return taken;
    }

    protected virtual void OnChanged(int _slot)
    {
    }
}

public class Bag : InventoryBase
{
    public event Action OnBackpackItemsChangedInternal;

    public Bag() : base(45)
    {
    }

    public int GetItemCount(ItemValue _itemValue, int _seed = -1, int _meta = -1, bool _ignoreModdedItems = true)
    {
        return CountOf(_itemValue);
    }

    public int DecItem(ItemValue _itemValue, int _count, bool _ignoreModdedItems = false, IList<ItemStack> _removedItems = null)
    {
        return Take(_itemValue, _count, _removedItems);
    }

    public void onBackpackChanged()
    {
        if (OnBackpackItemsChangedInternal != null)
        {
            OnBackpackItemsChangedInternal();
        }
    }

    protected override void OnChanged(int _slot)
    {
        onBackpackChanged();
    }
}

// Stand-in for the game's data of the held item: its action data, one per action.
public class ItemInventoryData
{
    public ItemStack itemStack;
    public List<ItemActionData> actionData = new List<ItemActionData> { new ItemActionData(), new ItemActionData() };
}

public class Inventory : InventoryBase
{
    public ItemInventoryData holdingItemData = new ItemInventoryData();
    private readonly EntityAlive entity;
    private int focused;

    public Inventory(EntityAlive _entity) : base(10)
    {
        entity = _entity;
        holdingItemData.itemStack = slots[0];
    }

    public int Length
    {
        get { return slots.Length; }
    }

    public int GetItemCount(ItemValue _itemValue, bool _bConsiderTexture = false, int _seed = -1, int _meta = -1, bool _ignoreModdedItems = true)
    {
        return CountOf(_itemValue);
    }

    public int DecItem(ItemValue _itemValue, int _count, bool _ignoreModdedItems = false, IList<ItemStack> _removedItems = null)
    {
        return Take(_itemValue, _count, _removedItems);
    }

    public void OnSlotChanged(int _idx)
    {
        if (_idx == focused)
        {
            holdingItemData.itemStack = slots[focused];
        }
    }

    protected override void OnChanged(int _slot)
    {
        OnSlotChanged(_slot);
    }

    public int GetFocusedItemIdx()
    {
        return focused;
    }

    // Focuses the slot; returns the slot now focused.
    public int SetFocusedItemIdx(int _idx)
    {
        focused = Mathf.Clamp(_idx, 0, slots.Length - 1);
        holdingItemData.itemStack = slots[focused];
        return focused;
    }

    // The actions of the held item. Item classes here carry no actions, so there are none.
    private ItemAction HeldAction(int _i)
    {
        return null;
    }

    public ItemAction GetHoldingPrimary()
    {
        return HeldAction(0);
    }

    public ItemAction GetHoldingSecondary()
    {
        return HeldAction(1);
    }

    public bool IsHoldingGun()
    {
        ItemAction a = HeldAction(0);
        return a is ItemActionAttack;
    }

    public bool IsHoldingDynamicMelee()
    {
        return false;
    }

    public bool IsHoldingItemActionRunning()
    {
        return false;
    }

    public bool IsHandSwitching()
    {
        return false;
    }
}

public enum CVarOperation
{
    set,
    add,
    subtract,
    multiply,
    divide
}

// Stand-in for the game's buff class (its name).
public class BuffClass
{
    public string Name;

    public BuffClass(string _name)
    {
        Name = _name;
    }
}

// Stand-in for the game's buffs of an entity: the active buffs (by name, with who gave them and
// for how long) and the custom variables.
public class Buffs
{
    public readonly EntityAlive parent;
    public readonly Dictionary<string, float> CVars = new Dictionary<string, float>();
    public readonly Dictionary<string, int> ActiveBuffs = new Dictionary<string, int>();

    public Buffs(EntityAlive _parent)
    {
        parent = _parent;
    }

    public float GetCustomVar(string _name)
    {
        float v;
        return CVars.TryGetValue(_name, out v) ? v : 0f;
    }

    public void SetCustomVar(string _name, float _value, bool _netSync = true, CVarOperation _operation = CVarOperation.set)
    {
        float old = GetCustomVar(_name);
        switch (_operation)
        {
            case CVarOperation.add:
                _value = old + _value;
                break;
            case CVarOperation.subtract:
                _value = old - _value;
                break;
            case CVarOperation.multiply:
                _value = old * _value;
                break;
            case CVarOperation.divide:
                _value = _value != 0f ? old / _value : old;
                break;
        }
        CVars[_name] = _value;
    }

    // Gives the buff; the instigator is remembered. Returns whether it was new.
    public bool AddBuff(string _name, int _instigatorId = -1, bool _netSync = true, bool _isCosmetic = false, float _buffDuration = -1f)
    {
        bool added = !ActiveBuffs.ContainsKey(_name);
        ActiveBuffs[_name] = _instigatorId;
        return added;
    }
}
