// Stand-in for the game's blocks and what sits on them: Vector3i, BlockValue, Block (with its
// material and multi-block size), BlockChangeInfo, tile entities with door and lock features,
// player ids and the persistent player list, trader-area settings.
//
// Blocks come built in (air, terrDirt, terrBurntForestGround) and from a mod's Config/blocks.xml:
//   <blocks><block name="X"><property name="K" value="V"/></block></blocks>
// with K one of MaxDamage (int, 100), Hardness (1), ExplosionResistance (0), DamageCategory
// (stone), Terrain (false), MultiBlockDim ("x,y,z"), Class (DoorSecure: a lockable door;
// PoweredDoor: a powered lockable door), Collide (true; false: bodies pass through it, as a plant).
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using UnityEngine;

public struct Vector3i : IEquatable<Vector3i>
{
    public static readonly Vector3i zero = new Vector3i(0, 0, 0);

    public int x;
    public int y;
    public int z;

    public Vector3i(int _x, int _y, int _z)
    {
        x = _x;
        y = _y;
        z = _z;
    }

    public Vector3 ToVector3()
    {
        return new Vector3(x, y, z);
    }

    public static Vector3i operator +(Vector3i a, Vector3i b)
    {
        return new Vector3i(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public static Vector3i operator -(Vector3i a, Vector3i b)
    {
        return new Vector3i(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static bool operator ==(Vector3i a, Vector3i b)
    {
        return a.x == b.x && a.y == b.y && a.z == b.z;
    }

    public static bool operator !=(Vector3i a, Vector3i b)
    {
        return !(a == b);
    }

    public bool Equals(Vector3i other)
    {
        return this == other;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector3i && this == (Vector3i)obj;
    }

    public override int GetHashCode()
    {
        return (x * 73856093) ^ (y * 19349663) ^ (z * 83492791);
    }

    public override string ToString()
    {
        return x + ", " + y + ", " + z;
    }
}

public class MaterialBlock
{
    public string DamageCategory = "stone";
}

public class MultiBlockPos
{
    public Vector3i dim = new Vector3i(1, 1, 1);

    public Vector3i GetParentPos(Vector3i _childPos, BlockValue _blockValue)
    {
        return new Vector3i(_childPos.x + _blockValue.parentx, _childPos.y + _blockValue.parenty, _childPos.z + _blockValue.parentz);
    }
}

public struct BlockValue
{
    public static readonly BlockValue Air = new BlockValue();

    public int type;
    public int damage;
    // A child cell of a multi-block: the offset from this cell to its parent.
    public bool ischild;
    public int parentx;
    public int parenty;
    public int parentz;

    public BlockValue(int _type)
    {
        type = _type;
        damage = 0;
        ischild = false;
        parentx = 0;
        parenty = 0;
        parentz = 0;
    }

    public Block Block
    {
        get { return type >= 0 && type < Block.list.Count ? Block.list[type] : null; }
    }

    public bool isair
    {
        get { return type == 0; }
    }

    public bool isWater
    {
        // Always false in this stub, so no block counts as water; in the game this property
        // reports whether the block is a water block.
        get { return false; }
    }

    public bool isTerrain
    {
        get { Block b = Block; return b != null && b.IsTerrain; }
    }
}

public class Block
{
    // Index = block type; 0 is air.
    public static readonly List<Block> list = new List<Block>();
    static readonly Dictionary<string, Block> byName = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);

    public int blockID;
    public string blockName;
    public DynamicProperties Properties = new DynamicProperties();
    public MaterialBlock blockMaterial = new MaterialBlock();
    public MultiBlockPos multiBlockPos;
    public int MaxDamage = 100;
    public bool IsTerrain;
    // False for a block that bodies pass through (a plant).
    public bool Collide = true;
    float hardness = 1f;
    float explosionResistance;
    // "DoorSecure", "PoweredDoor" or null.
    public string tileClass;

    static Block()
    {
        Add("air", new DynamicProperties());
        DynamicProperties dirt = new DynamicProperties();
        dirt.Values["Terrain"] = "true";
        dirt.Values["DamageCategory"] = "earth";
        dirt.Values["MaxDamage"] = "200";
        Add("terrDirt", dirt);
        Add("terrBurntForestGround", dirt);
    }

    static Block Add(string _name, DynamicProperties _props)
    {
        Block b;
        if (!byName.TryGetValue(_name, out b))
        {
            b = new Block();
            b.blockID = list.Count;
            list.Add(b);
            byName[_name] = b;
        }
        b.blockName = _name;
        b.Properties = _props;
        _props.ParseInt("MaxDamage", ref b.MaxDamage);
        _props.ParseFloat("Hardness", ref b.hardness);
        _props.ParseFloat("ExplosionResistance", ref b.explosionResistance);
        _props.ParseString("DamageCategory", ref b.blockMaterial.DamageCategory);
        _props.ParseBool("Terrain", ref b.IsTerrain);
        _props.ParseBool("Collide", ref b.Collide);
        _props.ParseString("Class", ref b.tileClass);
        string dim = null;
        _props.ParseString("MultiBlockDim", ref dim);
        if (!string.IsNullOrEmpty(dim))
        {
            Vector3 d = StringParsers.ParseVector3(dim);
            b.multiBlockPos = new MultiBlockPos();
            b.multiBlockPos.dim = new Vector3i(Mathf.Max(1, (int)d.x), Mathf.Max(1, (int)d.y), Mathf.Max(1, (int)d.z));
        }
        return b;
    }

    // Loads <block> entries; returns how many.
    public static int LoadXml(string _path)
    {
        int n = 0;
        foreach (XElement e in XDocument.Load(_path).Root.Elements("block"))
        {
            DynamicProperties p = new DynamicProperties();
            p.Read(e);
            Add((string)e.Attribute("name"), p);
            n++;
        }
        return n;
    }

    public static Block GetBlockByName(string _blockname, bool _caseInsensitive = false)
    {
        Block b;
        return _blockname != null && byName.TryGetValue(_blockname, out b) && (_caseInsensitive || b.blockName == _blockname) ? b : null;
    }

    // The value of the named block; air when there is no such block.
    public static BlockValue GetBlockValue(string _blockName, bool _caseInsensitive = false)
    {
        Block b = GetBlockByName(_blockName, _caseInsensitive);
        return b != null ? new BlockValue(b.blockID) : BlockValue.Air;
    }

    public bool isMultiBlock
    {
        get { return multiBlockPos != null; }
    }

    public bool HasTileEntity
    {
        get { return tileClass == "DoorSecure" || tileClass == "PoweredDoor"; }
    }

    public string GetBlockName()
    {
        return blockName;
    }

    public float GetHardness()
    {
        return hardness;
    }

    public float GetExplosionResistance()
    {
        return explosionResistance;
    }

    // A destroyed block leaves nothing behind in this world; its tile entity goes with it.
    public virtual void OnBlockDestroyedByExplosion(World _world, Vector3i _blockPos, BlockValue _blockValue, int _playerThatStartedExpl)
    {
        _world.RemoveTileEntity(_blockPos);
    }

    // The tile entity a block of this kind carries, or null.
    public TileEntity CreateTileEntity(Vector3i _blockPos)
    {
        if (!HasTileEntity)
        {
            return null;
        }
        TileEntity te = tileClass == "PoweredDoor" ? new TileEntityPowered(_blockPos) : new TileEntity(_blockPos);
        te.features.Add(new TEFeatureDoor { blockPos = _blockPos });
        te.features.Add(new TEFeatureLockable());
        return te;
    }
}

public class BlockChangeInfo
{
    public Vector3i pos;
    public BlockValue blockValue;
    public bool bChangeBlockValue;

    /// <summary>
    /// This stub ignores _updateLight and always sets bChangeBlockValue to true, whereas the game's
    /// class keeps the light flag for the world to act on.
    /// </summary>
    public BlockChangeInfo(Vector3i _blockPos, BlockValue _blockValue, bool _updateLight)
    {
        pos = _blockPos;
        blockValue = _blockValue;
        bChangeBlockValue = true;
    }
}

public class PlatformUserIdentifierAbs
{
    public readonly string CombinedString;

    public PlatformUserIdentifierAbs(string _combinedString)
    {
        CombinedString = _combinedString;
    }

    public override bool Equals(object obj)
    {
        PlatformUserIdentifierAbs o = obj as PlatformUserIdentifierAbs;
        return o != null && o.CombinedString == CombinedString;
    }

    public override int GetHashCode()
    {
        return CombinedString != null ? CombinedString.GetHashCode() : 0;
    }

    public override string ToString()
    {
        return CombinedString;
    }
}

public class PersistentPlayerData
{
    public PlatformUserIdentifierAbs PrimaryId;
    public int EntityId;
}

public class PersistentPlayerList
{
    public readonly Dictionary<PlatformUserIdentifierAbs, PersistentPlayerData> Players = new Dictionary<PlatformUserIdentifierAbs, PersistentPlayerData>();

    public PersistentPlayerData GetPlayerDataFromEntityID(int _entityId)
    {
        foreach (PersistentPlayerData pd in Players.Values)
        {
            if (pd.EntityId == _entityId)
            {
                return pd;
            }
        }
        return null;
    }

    public PersistentPlayerData CreatePlayerData(PlatformUserIdentifierAbs _primaryId, int _entityId)
    {
        PersistentPlayerData pd = new PersistentPlayerData();
        pd.PrimaryId = _primaryId;
        pd.EntityId = _entityId;
        Players[_primaryId] = pd;
        return pd;
    }
}

public enum TraderAreaStates
{
    False,
    True
}

public abstract class TEFeatureAbs
{
}

public class TEFeatureDoor : TEFeatureAbs
{
    bool open;
    // The door's block: the world lets bodies through its cells while it is open.
    internal Vector3i blockPos;

    public bool IsOpen()
    {
        return open;
    }

    /// <summary>
    /// This stub ignores _broadcast and only tells the local World that the door moved; in the game
    /// the flag decides whether the change is sent to other players.
    /// </summary>
    public void SetOpen(bool _open, bool _broadcast = true)
    {
        open = _open;
        World w = GameManager.Instance != null ? GameManager.Instance.World : null;
        if (w != null)
        {
            w.DoorMoved(blockPos);
        }
    }
}

public class TEFeatureLockable : TEFeatureAbs
{
    PlatformUserIdentifierAbs owner;
    bool locked;
    public readonly List<PlatformUserIdentifierAbs> allowedUsers = new List<PlatformUserIdentifierAbs>();

    public PlatformUserIdentifierAbs GetOwner()
    {
        return owner;
    }

    public void SetOwner(PlatformUserIdentifierAbs _userIdentifier)
    {
        owner = _userIdentifier;
    }

    public bool IsLocked()
    {
        return locked;
    }

    public bool IsUserAllowed(PlatformUserIdentifierAbs _userIdentifier)
    {
        return _userIdentifier != null && (_userIdentifier.Equals(owner) || allowedUsers.Contains(_userIdentifier));
    }
}

public class TileEntity
{
    public Vector3i localChunkPos;
    public readonly List<TEFeatureAbs> features = new List<TEFeatureAbs>();

    public TileEntity(Vector3i _blockPos)
    {
        localChunkPos = _blockPos;
    }

    // This tile entity if it is a T, else its first feature that is a T.
    public bool TryGetSelfOrFeature<T>(out T _typedTe) where T : class
    {
        _typedTe = this as T;
        if (_typedTe != null)
        {
            return true;
        }
        foreach (TEFeatureAbs f in features)
        {
            _typedTe = f as T;
            if (_typedTe != null)
            {
                return true;
            }
        }
        return false;
    }
}

public class TileEntityPowered : TileEntity
{
    public TileEntityPowered(Vector3i _blockPos) : base(_blockPos)
    {
    }
}
