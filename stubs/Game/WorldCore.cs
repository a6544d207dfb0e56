// Stand-in for the game's GameManager and World: the entities and players, a world of blocks
// (a dictionary of positions to block values over flat ground: terrain blocks fill every column
// below World.GroundHeight; each placed solid cell but an open door is a box collider), chunks
// that are always loaded inside the world's extent, world time,
// explosions (ExplosionServer -> explode on the server -> ExplosionClient for the effects),
// tooltips (printed as "TOOLTIP " + text), chunk observers, saving, loading and unloading vehicles.
//
// The host makes it: new GameObject("GameManager").AddComponent<GameManager>().CreateWorld(),
// then World.SpawnEntityInWorld for each entity it creates.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

// A dictionary that also keeps its values in a list, in insertion order.
public class DictionaryList<TKey, TValue>
{
    public readonly Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();
    public readonly List<TValue> list = new List<TValue>();

    public int Count
    {
        get { return list.Count; }
    }

    public void Add(TKey _key, TValue _value)
    {
        TValue old;
        if (dict.TryGetValue(_key, out old))
        {
            list.Remove(old);
        }
        dict[_key] = _value;
        list.Add(_value);
    }

    public bool Remove(TKey _key)
    {
        TValue old;
        if (!dict.TryGetValue(_key, out old))
        {
            return false;
        }
        dict.Remove(_key);
        list.Remove(old);
        return true;
    }
}

// One 16 by 16 block column of the world. The stand-in world is always loaded and meshed.
public class Chunk
{
    public readonly int X;
    public readonly int Z;

    public Chunk(int _x, int _z)
    {
        X = _x;
        Z = _z;
    }

    public bool IsCollisionMeshGenerated
    {
        get { return true; }
    }

    public bool IsDisplayed
    {
        get { return true; }
    }
}

public class ChunkManager
{
    // Keeps the chunks around a point loaded (here every chunk is loaded anyway).
    public class ChunkObserver
    {
        public Vector3 position;
        public int viewDim;
        public int entityIdToSendChunksTo;
    }

    public readonly List<ChunkObserver> observers = new List<ChunkObserver>();
}

public class World
{
    // Whether the server keeps blasts out of trader areas (this world has no traders).
    public static TraderAreaStates SandboxUseTraderArea = TraderAreaStates.False;

    // Half the width of the square world, in blocks.
    public const int HalfSize = 4096;

    public readonly DictionaryList<int, Entity> Entities = new DictionaryList<int, Entity>();
    public readonly DictionaryList<int, EntityPlayer> Players = new DictionaryList<int, EntityPlayer>();
    public readonly ChunkManager m_ChunkManager = new ChunkManager();
    // World y of the flat ground's surface; terrain blocks fill y below it.
    public float GroundHeight;
    // 1000 per hour, 24000 per day; 8000 is 8 in the morning.
    public ulong worldTime = 8000;
    public bool isEventBloodMoon;

    readonly Dictionary<Vector3i, BlockValue> blocks = new Dictionary<Vector3i, BlockValue>();
    readonly Dictionary<Vector3i, TileEntity> tileEntities = new Dictionary<Vector3i, TileEntity>();
    // The collision of each solid block cell placed in the world (not an open door): a box on
    // layer 16, as the chunk's collision mesh is, so that bodies run into it.
    readonly Dictionary<Vector3i, GameObject> cells = new Dictionary<Vector3i, GameObject>();
    readonly Dictionary<long, Chunk> chunks = new Dictionary<long, Chunk>();
    EntityPlayerLocal primaryPlayer;

    public World(float _groundHeight)
    {
        GroundHeight = _groundHeight;
    }

    // ---- entities ----

    // Adds the entity to the world: players to Players (the first local player is the primary
    // one, with its persistent player data), vehicles to the VehicleManager.
    public void SpawnEntityInWorld(Entity _entity)
    {
        _entity.world = this;
        Entities.Add(_entity.entityId, _entity);
        EntityPlayer player = _entity as EntityPlayer;
        if (player != null)
        {
            Players.Add(player.entityId, player);
            PersistentPlayerList ppl = GameManager.Instance != null ? GameManager.Instance.persistentPlayers : null;
            if (ppl != null && ppl.GetPlayerDataFromEntityID(player.entityId) == null)
            {
                ppl.CreatePlayerData(new PlatformUserIdentifierAbs("Local_" + player.entityId), player.entityId);
            }
        }
        EntityPlayerLocal local = _entity as EntityPlayerLocal;
        if (local != null && primaryPlayer == null)
        {
            primaryPlayer = local;
        }
        EntityVehicle vehicle = _entity as EntityVehicle;
        if (vehicle != null)
        {
            VehicleManager.Instance.AddTrackedVehicle(vehicle);
        }
    }

    // Takes the entity out of the world and destroys its object.
    public void RemoveEntity(int _entityId, EnumRemoveEntityReason _reason)
    {
        Entity e = GetEntity(_entityId);
        if (e == null)
        {
            return;
        }
        Entities.Remove(_entityId);
        Players.Remove(_entityId);
        if (e == primaryPlayer)
        {
            primaryPlayer = null;
        }
        EntityVehicle vehicle = e as EntityVehicle;
        if (vehicle != null)
        {
            VehicleManager.Instance.RemoveTrackedVehicle(vehicle, _reason);
        }
        UnityEngine.Object.Destroy(e.gameObject);
    }

    public Entity GetEntity(int _entityId)
    {
        Entity e;
        return Entities.dict.TryGetValue(_entityId, out e) ? e : null;
    }

    public EntityPlayerLocal GetPrimaryPlayer()
    {
        return primaryPlayer;
    }

    public int GetPrimaryPlayerId()
    {
        return primaryPlayer != null ? primaryPlayer.entityId : -1;
    }

    // Entities of the type (or a subtype) whose position lies inside the bounds.
    public List<Entity> GetEntitiesInBounds(Type _type, Bounds _bb, List<Entity> _list)
    {
        Vector3 lo = _bb.min;
        Vector3 hi = _bb.max;
        foreach (Entity e in Entities.list)
        {
            Vector3 p = e != null ? e.position : Vector3.zero;
            if (e != null && _type.IsInstanceOfType(e) && p.x >= lo.x && p.y >= lo.y && p.z >= lo.z && p.x <= hi.x && p.y <= hi.y && p.z <= hi.z)
            {
                _list.Add(e);
            }
        }
        return _list;
    }

    // This process is the server.
    public bool IsRemote()
    {
        return false;
    }

    // ---- blocks ----

    public static Vector3i worldToBlockPos(Vector3 _worldPos)
    {
        return new Vector3i(Mathf.FloorToInt(_worldPos.x), Mathf.FloorToInt(_worldPos.y), Mathf.FloorToInt(_worldPos.z));
    }

    public BlockValue GetBlock(Vector3i _pos)
    {
        BlockValue bv;
        if (blocks.TryGetValue(_pos, out bv))
        {
            return bv;
        }
        if (_pos.y >= 0 && _pos.y < Mathf.FloorToInt(GroundHeight) && InExtent(_pos.x, _pos.z))
        {
            return Block.GetBlockValue("terrDirt");
        }
        return BlockValue.Air;
    }

    // Sets one block as the server does (through GameManager.SetBlocksRPC).
    public void SetBlockRPC(Vector3i _blockPos, BlockValue _blockValue)
    {
        GameManager.Instance.SetBlocksRPC(new List<BlockChangeInfo> { new BlockChangeInfo(_blockPos, _blockValue, true) });
    }

    // Stores the block; a multi-block parent also fills its child cells, and a block with a tile
    // entity gets a new one. Air (or a new block) over a multi-block parent clears its children.
    internal void SetBlock(Vector3i _pos, BlockValue _bv)
    {
        BlockValue old = GetBlock(_pos);
        if (!old.ischild && old.Block != null && old.Block.isMultiBlock && old.type != _bv.type)
        {
            ForEachChild(_pos, old.Block.multiBlockPos.dim, c => { blocks.Remove(c); Cell(c, false); });
        }
        if (old.type != _bv.type)
        {
            tileEntities.Remove(_pos);
        }
        blocks[_pos] = _bv;
        Block b = _bv.Block;
        Cell(_pos, Solid(_pos, _bv));
        if (b == null || _bv.ischild)
        {
            return;
        }
        if (b.isMultiBlock && old.type != _bv.type)
        {
            ForEachChild(_pos, b.multiBlockPos.dim, c =>
            {
                BlockValue child = new BlockValue(_bv.type);
                child.ischild = true;
                child.parentx = _pos.x - c.x;
                child.parenty = _pos.y - c.y;
                child.parentz = _pos.z - c.z;
                blocks[c] = child;
                Cell(c, true);
            });
        }
        if (b.HasTileEntity && !tileEntities.ContainsKey(_pos))
        {
            tileEntities[_pos] = b.CreateTileEntity(_pos);
        }
    }

    bool Solid(Vector3i _pos, BlockValue _bv)
    {
        Block b = _bv.Block;
        if (b == null || _bv.isair || b.IsTerrain || !b.Collide)
        {
            return false;
        }
        TileEntity te = GetTileEntity(_bv.ischild ? b.multiBlockPos.GetParentPos(_pos, _bv) : _pos);
        TEFeatureDoor door;
        return te == null || !te.TryGetSelfOrFeature(out door) || !door.IsOpen();
    }

    // A door opened or shut: its cells let bodies through or stop them again.
    internal void DoorMoved(Vector3i _pos)
    {
        BlockValue bv = GetBlock(_pos);
        Block b = bv.Block;
        if (b == null)
        {
            return;
        }
        Cell(_pos, Solid(_pos, bv));
        if (b.isMultiBlock)
        {
            ForEachChild(_pos, b.multiBlockPos.dim, c => Cell(c, Solid(c, GetBlock(c))));
        }
    }

    void Cell(Vector3i _pos, bool _solid)
    {
        GameObject go;
        if (cells.TryGetValue(_pos, out go) == _solid)
        {
            return;
        }
        if (!_solid)
        {
            UnityEngine.Object.Destroy(go);
            cells.Remove(_pos);
            return;
        }
        go = new GameObject("Block " + _pos);
        go.layer = 16;
        go.transform.position = _pos.ToVector3() + new Vector3(0.5f, 0.5f, 0.5f);
        go.AddComponent<BoxCollider>().size = Vector3.one;
        cells[_pos] = go;
    }

    static void ForEachChild(Vector3i _parent, Vector3i _dim, Action<Vector3i> _act)
    {
        for (int x = 0; x < _dim.x; x++)
        {
            for (int y = 0; y < _dim.y; y++)
            {
                for (int z = 0; z < _dim.z; z++)
                {
                    if (x != 0 || y != 0 || z != 0)
                    {
                        _act(new Vector3i(_parent.x + x, _parent.y + y, _parent.z + z));
                    }
                }
            }
        }
    }

    public TileEntity GetTileEntity(Vector3i _blockPos)
    {
        TileEntity te;
        return tileEntities.TryGetValue(_blockPos, out te) ? te : null;
    }

    public void RemoveTileEntity(Vector3i _blockPos)
    {
        tileEntities.Remove(_blockPos);
    }

    // The height of the ground's surface (the terrain mesh).
    public float GetHeightAt(float _x, float _z)
    {
        return GroundHeight;
    }

    // The y of the topmost terrain block of the column; -1 when there is none.
    public int GetTerrainHeight(int _x, int _z)
    {
        for (int y = Mathf.FloorToInt(GroundHeight) - 1; y >= 0; y--)
        {
            if (GetBlock(new Vector3i(_x, y, _z)).isTerrain)
            {
                return y;
            }
        }
        return -1;
    }

    // The y of the topmost block of the column, of any kind; -1 when there is none.
    public int GetHeight(int _x, int _z)
    {
        for (int y = 255; y >= 0; y--)
        {
            if (!GetBlock(new Vector3i(_x, y, _z)).isair)
            {
                return y;
            }
        }
        return -1;
    }

    // No land claims in this world: blocks keep their full hardness.
    public float GetLandProtectionHardnessModifier(Vector3i _blockPos, EntityAlive _lpRelative, PersistentPlayerData _ppData)
    {
        return 1f;
    }

    public bool IsWithinTraderArea(Vector3i _worldBlockPos)
    {
        return false;
    }

    // ---- chunks and extent ----

    static bool InExtent(int _x, int _z)
    {
        return _x >= -HalfSize && _x < HalfSize && _z >= -HalfSize && _z < HalfSize;
    }

    public Chunk GetChunkFromWorldPos(int x, int y, int z)
    {
        if (!InExtent(x, z) || y < 0 || y > 255)
        {
            return null;
        }
        int cx = x >> 4;
        int cz = z >> 4;
        long key = ((long)cx << 32) ^ (uint)cz;
        Chunk c;
        if (!chunks.TryGetValue(key, out c))
        {
            c = new Chunk(cx, cz);
            chunks[key] = c;
        }
        return c;
    }

    public Chunk GetChunkFromWorldPos(Vector3i _blockPos)
    {
        return GetChunkFromWorldPos(_blockPos.x, _blockPos.y, _blockPos.z);
    }

    public bool GetWorldExtent(ref Vector3i _minSize, ref Vector3i _maxSize)
    {
        _minSize = new Vector3i(-HalfSize, 0, -HalfSize);
        _maxSize = new Vector3i(HalfSize, 255, HalfSize);
        return true;
    }

    // Moves the position inside the world's extent, less a margin of the given share of the
    // world's width; true when it had to be moved.
    public bool AdjustBoundsForPlayers(ref Vector3 _pos, float _padPercent)
    {
        float lim = HalfSize * (1f - _padPercent);
        Vector3 p = _pos;
        p.x = Mathf.Clamp(p.x, -lim, lim);
        p.z = Mathf.Clamp(p.z, -lim, lim);
        bool moved = p.x != _pos.x || p.z != _pos.z;
        _pos = p;
        return moved;
    }

    // ---- time ----

    public bool IsDaytime()
    {
        int hour = (int)(worldTime / 1000UL % 24UL);
        return hour >= 4 && hour < 22;
    }
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    // Set by the host before the mods start.
    public static bool IsDedicatedServer;

    public World World;
    public PersistentPlayerList persistentPlayers;

    class Delayed
    {
        public float at;
        public Vector3 worldPos;
        public Vector3i blockPos;
        public Quaternion rotation;
        public ExplosionData data;
        public int entityId;
        public bool removeBlock;
        public ItemValue item;
    }

    readonly List<Delayed> delayed = new List<Delayed>();
    float timeTicks;

    void Awake()
    {
        Instance = this;
    }

    // Makes the world (flat ground at groundHeight), the connection manager, the persistent
    // player list, the vehicle manager and the explosion prefabs.
    public World CreateWorld(float _groundHeight = 0f)
    {
        if (SingletonMonoBehaviour<ConnectionManager>.Instance == null)
        {
            SingletonMonoBehaviour<ConnectionManager>.Instance = gameObject.AddComponent<ConnectionManager>();
        }
        persistentPlayers = new PersistentPlayerList();
        VehicleManager.Instance = new VehicleManager();
        WorldStaticData.Init();
        World = new World(_groundHeight);
        return World;
    }

    public static void ShowTooltip(EntityPlayerLocal _player, string _text, bool _showImmediately = false, bool _pinTooltip = false, float _timeout = 0f)
    {
        Console.WriteLine("TOOLTIP " + _text);
    }

    // World time runs at 24000 per hour of play (one game day per real hour); delayed
    // explosions go off when due.
    void Update()
    {
        if (World != null)
        {
            timeTicks += Time.deltaTime * 24000f / 3600f;
            ulong whole = (ulong)timeTicks;
            World.worldTime += whole;
            timeTicks -= whole;
        }
        for (int i = 0; i < delayed.Count; i++)
        {
            Delayed d = delayed[i];
            if (Time.time >= d.at)
            {
                delayed.RemoveAt(i);
                i--;
                explode(d.worldPos, d.blockPos, d.rotation, d.data, d.entityId, d.removeBlock, d.item);
            }
        }
    }

    public void SetBlocksRPC(List<BlockChangeInfo> _changes, PlatformUserIdentifierAbs _persistentPlayerId = null)
    {
        if (World == null)
        {
            return;
        }
        foreach (BlockChangeInfo c in _changes)
        {
            if (c.bChangeBlockValue)
            {
                World.SetBlock(c.pos, c.blockValue);
            }
        }
    }

    public ChunkManager.ChunkObserver AddChunkObserver(Vector3 _initialPosition, bool _bBuildVisualMeshAround, int _viewDim, int _entityIdToSendChunksTo)
    {
        ChunkManager.ChunkObserver o = new ChunkManager.ChunkObserver();
        o.position = _initialPosition;
        o.viewDim = _viewDim;
        o.entityIdToSendChunksTo = _entityIdToSendChunksTo;
        World.m_ChunkManager.observers.Add(o);
        return o;
    }

    public void RemoveChunkObserver(ChunkManager.ChunkObserver _chunkObserver)
    {
        World.m_ChunkManager.observers.Remove(_chunkObserver);
    }

    // An explosion started by the server, now or after the delay in seconds.
    public void ExplosionServer(Vector3 _worldPos, Vector3i _blockPos, Quaternion _rotation, ExplosionData _explosionData, int _entityId, float _delay, bool _bRemoveBlockAtExplPosition, ItemValue _itemValueExplosionSource = null)
    {
        if (_delay > 0f)
        {
            Delayed d = new Delayed();
            d.at = Time.time + _delay;
            d.worldPos = _worldPos;
            d.blockPos = _blockPos;
            d.rotation = _rotation;
            d.data = _explosionData;
            d.entityId = _entityId;
            d.removeBlock = _bRemoveBlockAtExplPosition;
            d.item = _itemValueExplosionSource;
            delayed.Add(d);
            return;
        }
        explode(_worldPos, _blockPos, _rotation, _explosionData, _entityId, _bRemoveBlockAtExplPosition, _itemValueExplosionSource);
    }

    // The server's explosion: damages the entities within the entity radius and the blocks
    // within the block radius (both falling off linearly to half at the edge), then shows the
    // effect on this host's client.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void explode(Vector3 _worldPos, Vector3i _blockPos, Quaternion _rotation, ExplosionData _explosionData, int _entityId, bool _bRemoveBlockAtExplPosition, ItemValue _itemValueExplosionSource)
    {
        World w = World;
        if (w == null)
        {
            return;
        }
        if (_explosionData.EntityRadius > 0f && _explosionData.EntityDamage > 0f)
        {
            List<Entity> near = w.GetEntitiesInBounds(typeof(EntityAlive), new Bounds(_worldPos, Vector3.one * _explosionData.EntityRadius * 2f), new List<Entity>());
            foreach (Entity e in near)
            {
                float d = Vector3.Distance(e.position, _worldPos);
                if (d > _explosionData.EntityRadius)
                {
                    continue;
                }
                int dmg = Mathf.RoundToInt(_explosionData.EntityDamage * (1f - 0.5f * d / _explosionData.EntityRadius));
                ((EntityAlive)e).DamageEntity(new DamageSourceEntity(EnumDamageSource.External, EnumDamageTypes.Heat, _entityId), dmg, false, 1f);
            }
        }
        List<BlockChangeInfo> changes = new List<BlockChangeInfo>();
        float r = _explosionData.BlockRadius;
        int n = Mathf.CeilToInt(r);
        for (int x = -n; x <= n; x++)
        {
            for (int y = -n; y <= n; y++)
            {
                for (int z = -n; z <= n; z++)
                {
                    Vector3i p = new Vector3i(_blockPos.x + x, _blockPos.y + y, _blockPos.z + z);
                    float d = Vector3.Distance(p.ToVector3() + Vector3.one * 0.5f, _worldPos);
                    if (d > r)
                    {
                        continue;
                    }
                    BlockValue bv = w.GetBlock(p);
                    if (bv.isair || bv.ischild)
                    {
                        continue;
                    }
                    Block b = bv.Block;
                    float dmg = _explosionData.BlockDamage * (1f - 0.5f * d / Mathf.Max(r, 0.01f)) * (1f - b.GetExplosionResistance());
                    if (_explosionData.damageMultiplier != null)
                    {
                        dmg *= _explosionData.damageMultiplier.Get(b.blockMaterial.DamageCategory);
                    }
                    dmg /= Mathf.Max(b.GetHardness(), 0.01f);
                    bv.damage += Mathf.RoundToInt(dmg);
                    if (bv.damage >= b.MaxDamage)
                    {
                        b.OnBlockDestroyedByExplosion(w, p, bv, _entityId);
                        changes.Add(new BlockChangeInfo(p, BlockValue.Air, true));
                    }
                    else if (dmg > 0f)
                    {
                        changes.Add(new BlockChangeInfo(p, bv, true));
                    }
                }
            }
        }
        if (_bRemoveBlockAtExplPosition)
        {
            changes.Add(new BlockChangeInfo(_blockPos, BlockValue.Air, true));
        }
        if (changes.Count > 0)
        {
            SetBlocksRPC(changes);
        }
        if (!IsDedicatedServer)
        {
            ExplosionClient(_worldPos, _rotation, _explosionData.ParticleIndex, _explosionData.EntityRadius);
        }
    }

    // The client's explosion effect: a copy of the explosion prefab (or a blank one with its
    // sound source) at the centre, removed after 10 s.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject ExplosionClient(Vector3 _center, Quaternion _rotation, int _index, float _blastRadius)
    {
        Vector3 scenePos = _center - Origin.position;
        Transform[] prefabs = WorldStaticData.prefabExplosions;
        GameObject go;
        if (prefabs != null && _index > 0 && _index < prefabs.Length && prefabs[_index] != null)
        {
            go = UnityEngine.Object.Instantiate(prefabs[_index].gameObject, scenePos, _rotation);
        }
        else
        {
            go = WorldStaticData.MakeExplosion("Explosion " + _index.ToString(CultureInfo.InvariantCulture));
            go.transform.position = scenePos;
            go.transform.rotation = _rotation;
        }
        UnityEngine.Object.Destroy(go, 10f);
        return go;
    }

    // Writes the vehicles' save records (id, entity class, position, rotation) to vehicles.txt in
    // the save folder.
    public void SaveWorld()
    {
        List<EntityCreationData> list = VehicleManager.Instance.GetVehiclesECDList();
        List<string> lines = new List<string>();
        foreach (EntityCreationData e in list)
        {
            lines.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} {5} {6} {7}", e.id, e.entityClass, e.pos.x, e.pos.y, e.pos.z, e.rot.x, e.rot.y, e.rot.z));
        }
        File.WriteAllLines(Path.Combine(GameIO.GetSaveGameDir(), "vehicles.txt"), lines.ToArray());
    }

    // Creates the vehicles saved in vehicles.txt, each with its saved id, place and rotation,
    // through the entity factory into the world, and prints each.
    public void LoadVehicles()
    {
        string path = Path.Combine(GameIO.GetSaveGameDir(), "vehicles.txt");
        if (!File.Exists(path))
        {
            return;
        }
        foreach (string line in File.ReadAllLines(path))
        {
            string[] w = line.Split(' ');
            if (w.Length < 8)
            {
                continue;
            }
            float[] f = Array.ConvertAll(w, s => float.Parse(s, CultureInfo.InvariantCulture));
            EntityCreationData ecd = new EntityCreationData();
            ecd.id = int.Parse(w[0], CultureInfo.InvariantCulture);
            ecd.entityClass = int.Parse(w[1], CultureInfo.InvariantCulture);
            ecd.pos = new Vector3(f[2], f[3], f[4]);
            ecd.rot = new Vector3(f[5], f[6], f[7]);
            Entity e = EntityFactory.CreateEntity(ecd);
            if (e != null)
            {
                World.SpawnEntityInWorld(e);
                Console.WriteLine("vehicle " + e.EntityClass.entityClassName + " " + e.entityId + " at " + e.position);
            }
        }
    }

    // Unloads every vehicle from the world, then saves their records.
    public void SaveAndCleanupWorld()
    {
        if (World == null)
        {
            return;
        }
        foreach (EntityVehicle v in new List<EntityVehicle>(VehicleManager.Instance.vehiclesActive))
        {
            World.RemoveEntity(v.entityId, EnumRemoveEntityReason.Unloaded);
        }
        SaveWorld();
    }
}
