// Stand-in for the game's items: DynamicProperties, FastTags and TagGroup, ItemClass and
// ItemClassModifier (loaded from a mod's Config/items.xml), ItemValue, ItemStack, the item actions,
// passive effects (MinEffectController, EffectManager, PassiveEffects), DamageMultiplier,
// ExplosionData, and recipes (Recipe, CraftingManager, loaded from Config/recipes.xml).
//
// items.xml, plainest form:
//   <items>
//     <item name="X"><property name="K" value="V"/><property name="Tags" value="a,b"/>
//       <property class="Explosion"><property name="RadiusEntities" value="5"/></property></item>
//     <item_modifier name="Y"><property name="TintColor" value="1,0,0"/>
//       <item_property_overrides name="HostItem"><property name="TintColor" value="255,0,0"/></item_property_overrides>
//     </item_modifier>
//   </items>
// A property named after a PassiveEffects value (e.g. EntityDamage) is that item's effect value;
// CosmeticModSlots gives an item value that many cosmetic slots; DegradationMax its wear limit;
// an item_modifier's InstallableTags and DisallowedTags say which host items it fits.
// recipes.xml: <recipes><recipe name="X" count="1" craft_area="A" scrapable="false">
//   <ingredient name="Y" count="2"/></recipe></recipes>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

/// <summary>
/// Reads item and recipe definitions from XML into lookup tables. ItemClass.LoadXml turns each
/// &lt;item&gt; or &lt;item_modifier&gt; into a class whose properties, passive effect values,
/// lowercase tags and actions all come from its property elements. A new name gets the next index
/// in ItemClass.list, and ItemValue.type refers back to that index. ItemValue sizes its cosmetic
/// slots and wear limit from its class's properties, and EffectManager reads that same class's
/// effect values. Items must load before recipes.xml, because CraftingManager.LoadXml skips a
/// recipe whose item name is unknown by exact case and makes an unknown ingredient the empty item
/// (type 0).
/// </summary>
public class DynamicProperties
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
    public readonly Dictionary<string, DynamicProperties> Classes = new Dictionary<string, DynamicProperties>();

    public bool Contains(string _propName)
    {
        return Values.ContainsKey(_propName);
    }

    // The value, or "" when it is not set.
    public string GetString(string _propName)
    {
        string s;
        return Values.TryGetValue(_propName, out s) ? s : "";
    }

    public void ParseFloat(string _propName, ref float _value)
    {
        string s;
        if (Values.TryGetValue(_propName, out s) && !string.IsNullOrEmpty(s))
        {
            _value = StringParsers.ParseFloat(s);
        }
    }

    public void ParseInt(string _propName, ref int _value)
    {
        string s;
        if (Values.TryGetValue(_propName, out s) && !string.IsNullOrEmpty(s))
        {
            _value = int.Parse(s.Trim(), CultureInfo.InvariantCulture);
        }
    }

    public void ParseBool(string _propName, ref bool _value)
    {
        string s;
        if (Values.TryGetValue(_propName, out s) && !string.IsNullOrEmpty(s))
        {
            _value = StringParsers.ParseBool(s);
        }
    }

    public void ParseString(string _propName, ref string _value)
    {
        string s;
        if (Values.TryGetValue(_propName, out s))
        {
            _value = s;
        }
    }

    // Reads <property name="K" value="V"/> and <property class="C">...</property> children.
    public void Read(XElement _element)
    {
        foreach (XElement p in _element.Elements("property"))
        {
            XAttribute cls = p.Attribute("class");
            if (cls != null)
            {
                DynamicProperties sub;
                if (!Classes.TryGetValue(cls.Value, out sub))
                {
                    sub = new DynamicProperties();
                    Classes[cls.Value] = sub;
                }
                sub.Read(p);
                continue;
            }
            XAttribute name = p.Attribute("name");
            if (name != null)
            {
                XAttribute val = p.Attribute("value");
                Values[name.Value] = val != null ? val.Value : "";
            }
        }
    }
}

public static class TagGroup
{
    public class Global
    {
    }
}

public struct FastTags<TTagGroup>
{
    readonly string[] tags;

    FastTags(string[] _tags)
    {
        tags = _tags;
    }

    // "a,b,c" (case-insensitive names).
    public static FastTags<TTagGroup> Parse(string _input)
    {
        List<string> list = new List<string>();
        if (!string.IsNullOrEmpty(_input))
        {
            foreach (string t in _input.Split(','))
            {
                string s = t.Trim();
                if (s.Length > 0)
                {
                    list.Add(s.ToLowerInvariant());
                }
            }
        }
        return new FastTags<TTagGroup>(list.ToArray());
    }

    public bool Test_AnySet(FastTags<TTagGroup> _other)
    {
        if (tags == null || _other.tags == null)
        {
            return false;
        }
        foreach (string a in tags)
        {
            if (Array.IndexOf(_other.tags, a) >= 0)
            {
                return true;
            }
        }
        return false;
    }
}

public enum PassiveEffects
{
    None,
    EntityDamage,
    BlockDamage,
    ExplosionBlockDamage,
    ExplosionRadius
}

// The passive effect values an item sets.
public class MinEffectController
{
    public readonly Dictionary<PassiveEffects, float> Values = new Dictionary<PassiveEffects, float>();

    public static MinEffectController FromProperties(DynamicProperties _props)
    {
        MinEffectController m = new MinEffectController();
        foreach (PassiveEffects pe in Enum.GetValues(typeof(PassiveEffects)))
        {
            string s;
            if (pe != PassiveEffects.None && _props.Values.TryGetValue(pe.ToString(), out s))
            {
                m.Values[pe] = StringParsers.ParseFloat(s);
            }
        }
        return m;
    }
}

public static class EffectManager
{
    // The item's own value for the effect, else the original value. This world has no perks or
    // buffs that change it further.
    public static float GetValue(PassiveEffects _passiveEffect, ItemValue _originalItemValue = null, float _originalValue = 0f, EntityAlive _entity = null, Recipe _recipe = null, FastTags<TagGroup.Global> tags = default(FastTags<TagGroup.Global>), bool calcEquipment = true, bool calcHoldingItem = true, bool calcProgression = true, bool calcBuffs = true, bool calcChallenges = true, int craftingTier = 1, bool useMods = true, bool _useDurability = false)
    {
        ItemClass ic = _originalItemValue != null ? _originalItemValue.ItemClass : null;
        float v;
        if (ic != null && ic.Effects != null && ic.Effects.Values.TryGetValue(_passiveEffect, out v))
        {
            return v;
        }
        return _originalValue;
    }
}

public class ItemClass
{
    // Index = item type; 0 is the empty item.
    public static readonly List<ItemClass> list = new List<ItemClass> { null };
    static readonly Dictionary<string, ItemClass> byName = new Dictionary<string, ItemClass>(StringComparer.OrdinalIgnoreCase);

    public int Id;
    public string Name;
    public DynamicProperties Properties = new DynamicProperties();
    public MinEffectController Effects = new MinEffectController();
    public FastTags<TagGroup.Global> ItemTags;
    // From the Action0 and Action1 classes: Class Ranged/Melee gives an attack, SpawnTurret a
    // turret spawner, anything else a plain action; no class, no action.
    public ItemAction[] Actions = new ItemAction[2];

    public static ItemClass GetItemClass(string _itemName, bool _caseInsensitive = false)
    {
        ItemClass ic;
        if (_itemName == null || !byName.TryGetValue(_itemName, out ic))
        {
            return null;
        }
        return _caseInsensitive || ic.Name == _itemName ? ic : null;
    }

    // The item value for a name; an unknown name gives the empty item (type 0).
    public static ItemValue GetItem(string _itemName, bool _caseInsensitive = false)
    {
        ItemClass ic = GetItemClass(_itemName, _caseInsensitive);
        return new ItemValue(ic != null ? ic.Id : 0);
    }

    public static ItemClass GetForId(int _id)
    {
        return _id > 0 && _id < list.Count ? list[_id] : null;
    }

    public string GetLocalizedItemName()
    {
        return Localization.Get(Name);
    }

    public bool HasAnyTags(FastTags<TagGroup.Global> _tags)
    {
        return ItemTags.Test_AnySet(_tags);
    }

    // Loads <item> and <item_modifier> entries; a name loaded again replaces the earlier class.
    public static int LoadXml(string _path)
    {
        int n = 0;
        foreach (XElement e in XDocument.Load(_path).Root.Elements())
        {
            if (e.Name != "item" && e.Name != "item_modifier")
            {
                continue;
            }
            ItemClass ic = e.Name == "item" ? new ItemClass() : new ItemClassModifier();
            ic.Name = (string)e.Attribute("name");
            ic.Properties.Read(e);
            ic.Effects = MinEffectController.FromProperties(ic.Properties);
            string tags;
            ic.ItemTags = FastTags<TagGroup.Global>.Parse(ic.Properties.Values.TryGetValue("Tags", out tags) ? tags : "");
            for (int i = 0; i < ic.Actions.Length; i++)
            {
                DynamicProperties ap;
                if (ic.Properties.Classes.TryGetValue("Action" + i, out ap))
                {
                    string cls = ap.GetString("Class");
                    ic.Actions[i] = cls == "Ranged" || cls == "Melee" ? new ItemActionAttack() : cls == "SpawnTurret" ? new ItemActionSpawnTurret() : new ItemAction();
                }
            }
            ItemClassModifier mod = ic as ItemClassModifier;
            if (mod != null)
            {
                mod.InstallableTags = FastTags<TagGroup.Global>.Parse(ic.Properties.GetString("InstallableTags"));
                mod.DisallowedTags = FastTags<TagGroup.Global>.Parse(ic.Properties.GetString("DisallowedTags"));
                foreach (XElement o in e.Elements("item_property_overrides"))
                {
                    DynamicProperties dp = new DynamicProperties();
                    dp.Read(o);
                    mod.PropertyOverrides[(string)o.Attribute("name")] = dp;
                }
            }
            ItemClass old;
            if (byName.TryGetValue(ic.Name, out old))
            {
                ic.Id = old.Id;
                list[ic.Id] = ic;
            }
            else
            {
                ic.Id = list.Count;
                list.Add(ic);
            }
            byName[ic.Name] = ic;
            n++;
        }
        return n;
    }
}

public class ItemClassModifier : ItemClass
{
    // Per host item name ("*" for any host): properties that apply when fitted to that host.
    // Host items it fits on must have one of these tags and none of the disallowed ones.
    public FastTags<TagGroup.Global> InstallableTags;
    public FastTags<TagGroup.Global> DisallowedTags;
    public readonly Dictionary<string, DynamicProperties> PropertyOverrides = new Dictionary<string, DynamicProperties>(StringComparer.OrdinalIgnoreCase);

    // The modifier's value of a property on the named host item: its override for that host,
    // else its override for any host ("*"); false when neither sets it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetPropertyOverride(string _propertyName, string _itemName, ref string _value)
    {
        DynamicProperties dp;
        string s;
        if (_itemName != null && PropertyOverrides.TryGetValue(_itemName, out dp) && dp.Values.TryGetValue(_propertyName, out s))
        {
            _value = s;
            return true;
        }
        if (PropertyOverrides.TryGetValue("*", out dp) && dp.Values.TryGetValue(_propertyName, out s))
        {
            _value = s;
            return true;
        }
        return false;
    }
}

public class ItemValue
{
    public int type;
    // Wear: uses so far, out of MaxUseTimes (the class's DegradationMax; 0 = no wear).
    public float UseTimes;
    ItemValue[] cosmeticMods = new ItemValue[0];
    Dictionary<string, int> metadata = new Dictionary<string, int>();

    public ItemValue(int _type) : this(_type, 1, 6, false, null, 1f)
    {
    }

    // The item gets as many cosmetic slots as its class's CosmeticModSlots property says.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemValue(int _type, int minQuality, int maxQuality, bool _bCreateDefaultModItems, string[] modsToInstall, float modInstallDescendingChance)
    {
        type = _type;
        ItemClass ic = ItemClass.GetForId(_type);
        int slots = 0;
        if (ic != null)
        {
            ic.Properties.ParseInt("CosmeticModSlots", ref slots);
        }
        cosmeticMods = new ItemValue[slots];
    }

    public ItemClass ItemClass
    {
        get { return ItemClass.GetForId(type); }
    }

    public int MaxUseTimes
    {
        get
        {
            int n = 0;
            ItemClass ic = ItemClass;
            if (ic != null)
            {
                ic.Properties.ParseInt("DegradationMax", ref n);
            }
            return n;
        }
    }

    public float PercentUsesLeft
    {
        get { int max = MaxUseTimes; return max > 0 ? Mathf.Clamp01(1f - UseTimes / max) : 1f; }
    }

    public int CosmeticModCount
    {
        get { return cosmeticMods.Length; }
    }

    public bool IsEmpty()
    {
        return type == 0;
    }

    public ItemValue GetCosmeticMod(int _idx)
    {
        return _idx >= 0 && _idx < cosmeticMods.Length ? cosmeticMods[_idx] : null;
    }

    public void SetCosmeticMod(int _idx, ItemValue _mod)
    {
        cosmeticMods[_idx] = _mod;
    }

    public void ResizeCosmeticMods(int _count)
    {
        Array.Resize(ref cosmeticMods, _count);
    }

    public bool TryGetMetadata(string _key, out int _value)
    {
        return metadata.TryGetValue(_key, out _value);
    }

    public void SetMetadata(string _key, int _value)
    {
        metadata[_key] = _value;
    }

    public ItemValue Clone()
    {
        ItemValue c = (ItemValue)MemberwiseClone();
        c.cosmeticMods = new ItemValue[cosmeticMods.Length];
        for (int i = 0; i < cosmeticMods.Length; i++)
        {
            c.cosmeticMods[i] = cosmeticMods[i] != null ? cosmeticMods[i].Clone() : null;
        }
        c.metadata = new Dictionary<string, int>(metadata);
        return c;
    }
}

public class ItemStack
{
    public static readonly ItemStack Empty = new ItemStack(new ItemValue(0), 0);

    public ItemValue itemValue;
    public int count;

    public ItemStack(ItemValue _itemValue, int _count)
    {
        itemValue = _itemValue;
        count = _count;
    }

    public bool IsEmpty()
    {
        return count <= 0 || itemValue == null || itemValue.IsEmpty();
    }

    public ItemStack Clone()
    {
        return new ItemStack(itemValue != null ? itemValue.Clone() : null, count);
    }
}

public class ItemActionData
{
}

public class ItemAction
{
    public virtual bool HasRadial()
    {
        return false;
    }

    public virtual void SetupRadial(XUiC_Radial _xuiRadialWindow, EntityPlayerLocal _epl)
    {
    }

    public virtual void CancelAction(ItemActionData _actionData)
    {
    }
}

public class ItemActionSpawnTurret : ItemAction
{
}

public class DamageMultiplier
{
    readonly Dictionary<string, float> bonus = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

    // Reads "DamageBonus.<category>" values; a category without one multiplies by 1.
    public DamageMultiplier(DynamicProperties _properties)
    {
        if (_properties == null)
        {
            return;
        }
        foreach (KeyValuePair<string, string> kv in _properties.Values)
        {
            if (kv.Key.StartsWith("DamageBonus.", StringComparison.Ordinal))
            {
                bonus[kv.Key.Substring(12)] = StringParsers.ParseFloat(kv.Value);
            }
        }
    }

    public float Get(string _group)
    {
        float v;
        return _group != null && bonus.TryGetValue(_group, out v) ? v : 1f;
    }
}

// An item's Explosion class: ParticleIndex, RadiusBlocks, BlockDamage, RadiusEntities,
// EntityDamage, DamageBonus.<category>.
public class ExplosionData
{
    public int ParticleIndex;
    public float BlockRadius;
    public float BlockDamage;
    public float EntityRadius;
    public float EntityDamage;
    public DamageMultiplier damageMultiplier;

    public ExplosionData(DynamicProperties _properties, MinEffectController _effects = null)
    {
        DynamicProperties ex;
        if (_properties == null || !_properties.Classes.TryGetValue("Explosion", out ex))
        {
            ex = new DynamicProperties();
        }
        ex.ParseInt("ParticleIndex", ref ParticleIndex);
        ex.ParseFloat("RadiusBlocks", ref BlockRadius);
        ex.ParseFloat("BlockDamage", ref BlockDamage);
        ex.ParseFloat("RadiusEntities", ref EntityRadius);
        ex.ParseFloat("EntityDamage", ref EntityDamage);
        damageMultiplier = new DamageMultiplier(ex);
    }
}

public class Recipe
{
    public int itemValueType;
    public int count = 1;
    public string craftingArea;
    public bool scrapable;
    public List<ItemStack> ingredients = new List<ItemStack>();

    public string GetName()
    {
        ItemClass ic = ItemClass.GetForId(itemValueType);
        return ic != null ? ic.Name : null;
    }
}

public static class CraftingManager
{
    public static List<Recipe> recipes = new List<Recipe>();

    // What the crafting window lists: every recipe that is not a scrap recipe.
    internal static List<Recipe> nonScrapableRecipes = new List<Recipe>();

    public static void AddRecipe(Recipe _recipe)
    {
        recipes.Add(_recipe);
        if (!_recipe.scrapable)
        {
            nonScrapableRecipes.Add(_recipe);
        }
    }

    // Loads <recipe> entries whose item exists; returns how many.
    public static int LoadXml(string _path)
    {
        int n = 0;
        foreach (XElement e in XDocument.Load(_path).Root.Elements("recipe"))
        {
            ItemClass ic = ItemClass.GetItemClass((string)e.Attribute("name"));
            if (ic == null)
            {
                Log.Warning("recipe " + (string)e.Attribute("name") + ": no such item");
                continue;
            }
            Recipe r = new Recipe();
            r.itemValueType = ic.Id;
            r.count = e.Attribute("count") != null ? int.Parse(e.Attribute("count").Value, CultureInfo.InvariantCulture) : 1;
            r.craftingArea = (string)e.Attribute("craft_area");
            r.scrapable = e.Attribute("scrapable") != null && StringParsers.ParseBool(e.Attribute("scrapable").Value);
            foreach (XElement g in e.Elements("ingredient"))
            {
                ItemValue iv = ItemClass.GetItem((string)g.Attribute("name"));
                int c = g.Attribute("count") != null ? int.Parse(g.Attribute("count").Value, CultureInfo.InvariantCulture) : 1;
                r.ingredients.Add(new ItemStack(iv, c));
            }
            AddRecipe(r);
            n++;
        }
        return n;
    }
}
