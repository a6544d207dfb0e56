// Stand-in for the game's asset loader (DataLoader), its explosion prefabs (WorldStaticData),
// its voxel ray cast (Voxel, WorldRayHitInfo, HitInfoDetails), the attack hit (ItemActionAttack),
// the vehicle tracker (VehicleManager), map markers (NavObject, NavObjectManager), sound
// (AudioPlayer; namespace Audio: Server, Manager) and the platform (namespace Platform).
//
// DataLoader.LoadAsset resolves "#@modfolder(Mod):Resources/bundle.unity3d?path/name" to the
// folder Resources/bundle (the bundle's name without its extension) inside that mod's folder, and
// looks there for "name.model" (a GameObject), "name.wav" (an AudioClip), "name.shader" (a
// placeholder file: a blank Shader of that name). Anything else, or a missing file, is a blank
// placeholder: an empty GameObject, a blank 1x1 Texture2D, an empty AudioClip, a Shader of the
// asked name, a Material with such a shader. A second load of the same uri gives the same asset;
// GameObjects are kept as prefabs (under an inactive holder).
//
// A .model file is plain text, one item a line ('#' starts a comment); paths name transforms
// below the root by their names joined with '/', and a node must come before what refers to it:
//   node <path> <x> <y> <z> [<rotX> <rotY> <rotZ> [<scaleX> <scaleY> <scaleZ>]]   local place
//   box <path> <centreX> <centreY> <centreZ> <sizeX> <sizeY> <sizeZ>               box collider
//   wheel <path> <radius> <suspensionDistance>                                     wheel collider
//   mesh <path> <file.obj>               mesh from an OBJ file beside the model (v and f lines)
//   material <path> <name> [<r> <g> <b>] a material slot added to the path's renderer: the model's
//                                        material of that name ("Standard" shader, colour r g b
//                                        from 0 to 1, white by default), shared by every line
//                                        that names it; then, for its first line, any of
//                                        _Prop=v (a float), _Prop=r,g,b[,a] (a colour) and
//                                        +KEYWORD (a shader keyword switched on)
//   tag <path> <tag>
//   audio <path> <volume>                an AudioSource
//   animator <path>                      an Animator (it holds the state played on it)
// The path "." is the root itself. "@:<path>" names the game's own assets, in Data/ beside the
// game (a prefab there is a .model file of the same name).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class DataLoader
{
    // Loaded assets by type and uri: a second load gives the same asset. Loaded GameObjects sit
    // under an inactive holder, as prefabs do: they take no part in the scene, their copies do.
    static readonly Dictionary<string, UnityEngine.Object> loaded = new Dictionary<string, UnityEngine.Object>();
    static GameObject holder;

    public static T LoadAsset<T>(string _uri, bool _loadSync = false) where T : UnityEngine.Object
    {
        string key = typeof(T).Name + "|" + _uri;
        UnityEngine.Object have;
        if (loaded.TryGetValue(key, out have) && have != null)
        {
            return have as T;
        }
        T asset = Load<T>(_uri);
        GameObject go = asset as GameObject;
        if (go != null)
        {
            if (holder == null)
            {
                holder = new GameObject("DataLoader assets");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            go.transform.SetParent(holder.transform, false);
        }
        loaded[key] = asset;
        return asset;
    }

    static T Load<T>(string _uri) where T : UnityEngine.Object
    {
        string name = _uri;
        int q = _uri.LastIndexOf('?');
        if (q >= 0)
        {
            name = _uri.Substring(q + 1);
        }
        int slash = name.LastIndexOf('/');
        string shortName = slash >= 0 ? name.Substring(slash + 1) : name;
        string dot = Path.GetExtension(shortName);
        string baseName = dot.Length > 0 ? shortName.Substring(0, shortName.Length - dot.Length) : shortName;
        string dir = ModFolder(_uri, q);
        if (dir == null && _uri.StartsWith("@:", StringComparison.Ordinal))
        {
            // The game's own assets: Data/<path> beside the game.
            dir = Path.Combine(AppContext.BaseDirectory, "Data", Path.GetDirectoryName(name.Substring(2)));
        }
        if (dir != null)
        {
            string model = Path.Combine(dir, baseName + ".model");
            if (typeof(T) == typeof(GameObject) && File.Exists(model))
            {
                return LoadModel(model, baseName) as T;
            }
            string wav = Path.Combine(dir, baseName + ".wav");
            if (typeof(T) == typeof(AudioClip) && File.Exists(wav))
            {
                return ReadWav(wav) as T;
            }
            if (typeof(T) == typeof(Shader) && File.Exists(Path.Combine(dir, baseName + ".shader")))
            {
                // A placeholder shader: a blank Shader of that name.
                Shader sh = new Shader();
                sh.name = baseName;
                return sh as T;
            }
        }
        return Placeholder(typeof(T), baseName) as T;
    }

    // The folder Resources/<bundle> of the named mod, or null.
    static string ModFolder(string _uri, int _q)
    {
        const string tag = "#@modfolder(";
        if (!_uri.StartsWith(tag, StringComparison.Ordinal))
        {
            return null;
        }
        int close = _uri.IndexOf("):", StringComparison.Ordinal);
        if (close < 0)
        {
            return null;
        }
        string modName = _uri.Substring(tag.Length, close - tag.Length);
        string rest = _q >= 0 ? _uri.Substring(close + 2, _q - close - 2) : _uri.Substring(close + 2);
        foreach (Mod m in ModManager.GetLoadedMods())
        {
            if (m != null && string.Equals(m.Name, modName, StringComparison.OrdinalIgnoreCase))
            {
                string bundle = Path.Combine(m.Path, rest);
                string ext = Path.GetExtension(bundle);
                return ext.Length > 0 ? bundle.Substring(0, bundle.Length - ext.Length) : bundle;
            }
        }
        return null;
    }

    static UnityEngine.Object Placeholder(Type _t, string _name)
    {
        if (_t == typeof(GameObject))
        {
            return new GameObject(_name);
        }
        if (_t == typeof(Texture2D) || _t == typeof(Texture))
        {
            Texture2D t = new Texture2D(1, 1);
            t.name = _name;
            return t;
        }
        if (_t == typeof(AudioClip))
        {
            return AudioClip.Create(_name, 1, 1, 44100, false);
        }
        if (_t == typeof(Shader))
        {
            return Shader.Find(_name);
        }
        if (_t == typeof(Material))
        {
            Material m = new Material(Shader.Find(_name));
            m.name = _name;
            return m;
        }
        return null;
    }

    static GameObject LoadModel(string _file, string _name)
    {
        GameObject root = new GameObject(_name);
        string dir = Path.GetDirectoryName(_file);
        Dictionary<string, Material> materials = new Dictionary<string, Material>();
        int lineNo = 0;
        foreach (string raw in File.ReadAllLines(_file))
        {
            lineNo++;
            string line = raw;
            int hash = line.IndexOf('#');
            if (hash >= 0)
            {
                line = line.Substring(0, hash);
            }
            string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 2)
            {
                continue;
            }
            try
            {
                Transform t = f[1] == "." ? root.transform : f[0] == "node" ? Node(root.transform, f[1]) : root.transform.Find(f[1]);
                if (t == null)
                {
                    throw new FormatException("no node " + f[1]);
                }
                switch (f[0])
                {
                    case "node":
                        t.localPosition = V(f, 2);
                        if (f.Length >= 8)
                        {
                            t.localRotation = Quaternion.Euler(V(f, 5));
                        }
                        if (f.Length >= 11)
                        {
                            t.localScale = V(f, 8);
                        }
                        break;
                    case "box":
                        BoxCollider b = t.gameObject.AddComponent<BoxCollider>();
                        b.center = V(f, 2);
                        b.size = V(f, 5);
                        break;
                    case "wheel":
                        WheelCollider w = t.gameObject.AddComponent<WheelCollider>();
                        w.radius = F(f[2]);
                        w.suspensionDistance = F(f[3]);
                        break;
                    case "mesh":
                        MeshFilter mf = t.gameObject.AddComponent<MeshFilter>();
                        mf.sharedMesh = ReadObj(Path.Combine(dir, f[2]));
                        t.gameObject.AddComponent<MeshRenderer>();
                        break;
                    case "material":
                    {
                        Renderer r = t.GetComponent<Renderer>();
                        if (r == null)
                        {
                            throw new FormatException("no mesh at " + f[1]);
                        }
                        Material m;
                        if (!materials.TryGetValue(f[2], out m))
                        {
                            m = new Material(Shader.Find("Standard"));
                            m.name = f[2];
                            bool rgb = f.Length >= 6 && f[3].IndexOf('=') < 0 && !f[3].StartsWith("+");
                            m.color = rgb ? new Color(F(f[3]), F(f[4]), F(f[5])) : Color.white;
                            for (int i = rgb ? 6 : 3; i < f.Length; i++)
                            {
                                string[] kv = f[i].Split('=');
                                string[] v = kv.Length == 2 ? kv[1].Split(',') : new string[0];
                                if (f[i].StartsWith("+"))
                                {
                                    m.EnableKeyword(f[i].Substring(1));
                                }
                                else if (v.Length == 1)
                                {
                                    m.SetFloat(kv[0], F(v[0]));
                                }
                                else if (v.Length >= 3)
                                {
                                    m.SetColor(kv[0], new Color(F(v[0]), F(v[1]), F(v[2]), v.Length > 3 ? F(v[3]) : 1f));
                                }
                                else
                                {
                                    throw new FormatException("bad material item " + f[i]);
                                }
                            }
                            materials[f[2]] = m;
                        }
                        List<Material> slots = new List<Material>(r.sharedMaterials);
                        slots.Add(m);
                        r.sharedMaterials = slots.ToArray();
                        break;
                    }
                    case "tag":
                        t.gameObject.tag = f[2];
                        break;
                    case "audio":
                        t.gameObject.AddComponent<AudioSource>().volume = F(f[2]);
                        break;
                    case "animator":
                        t.gameObject.AddComponent<Animator>();
                        break;
                    default:
                        throw new FormatException("unknown item " + f[0]);
                }
            }
            catch (Exception e)
            {
                Log.Warning("model " + _file + " line " + lineNo + ": " + e.Message);
            }
        }
        return root;
    }

    // The transform at the path below the root, made (with any missing parents) if absent.
    static Transform Node(Transform _root, string _path)
    {
        Transform cur = _root;
        foreach (string part in _path.Split('/'))
        {
            Transform next = cur.Find(part);
            if (next == null)
            {
                next = new GameObject(part).transform;
                next.SetParent(cur, false);
            }
            cur = next;
        }
        return cur;
    }

    static float F(string _s)
    {
        return float.Parse(_s, CultureInfo.InvariantCulture);
    }

    static Vector3 V(string[] _f, int _i)
    {
        return new Vector3(F(_f[_i]), F(_f[_i + 1]), F(_f[_i + 2]));
    }

    // Vertices ("v x y z") and faces ("f a b c ...", fanned into triangles) of an OBJ file.
    static Mesh ReadObj(string _file)
    {
        List<Vector3> verts = new List<Vector3>();
        List<int> tris = new List<int>();
        foreach (string raw in File.ReadAllLines(_file))
        {
            string[] f = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length >= 4 && f[0] == "v")
            {
                verts.Add(new Vector3(F(f[1]), F(f[2]), F(f[3])));
            }
            else if (f.Length >= 4 && f[0] == "f")
            {
                int[] idx = new int[f.Length - 1];
                for (int i = 1; i < f.Length; i++)
                {
                    int v = int.Parse(f[i].Split('/')[0], CultureInfo.InvariantCulture);
                    idx[i - 1] = v > 0 ? v - 1 : verts.Count + v;
                }
                for (int i = 1; i + 1 < idx.Length; i++)
                {
                    tris.Add(idx[0]);
                    tris.Add(idx[i]);
                    tris.Add(idx[i + 1]);
                }
            }
        }
        Mesh m = new Mesh();
        m.name = Path.GetFileNameWithoutExtension(_file);
        m.vertices = verts.ToArray();
        m.triangles = tris.ToArray();
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    // A PCM WAV file (8 or 16 bit) as an AudioClip.
    static AudioClip ReadWav(string _file)
    {
        byte[] b = File.ReadAllBytes(_file);
        int ch = 1, rate = 44100, bits = 16, pos = 12;
        while (pos + 8 <= b.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
            int size = BitConverter.ToInt32(b, pos + 4);
            if (id == "fmt ")
            {
                ch = BitConverter.ToInt16(b, pos + 10);
                rate = BitConverter.ToInt32(b, pos + 12);
                bits = BitConverter.ToInt16(b, pos + 22);
            }
            else if (id == "data")
            {
                int bytesPer = bits / 8;
                int count = Math.Min(size, b.Length - pos - 8) / bytesPer;
                float[] data = new float[count];
                for (int i = 0; i < count; i++)
                {
                    int at = pos + 8 + i * bytesPer;
                    data[i] = bits == 8 ? (b[at] - 128) / 128f : BitConverter.ToInt16(b, at) / 32768f;
                }
                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(_file), Math.Max(1, count / ch), ch, rate, false);
                clip.SetData(data, 0);
                return clip;
            }
            pos += 8 + size + (size & 1);
        }
        return AudioClip.Create(Path.GetFileNameWithoutExtension(_file), 1, ch, rate, false);
    }
}

// The game's component that plays a sound when its object appears.
public class AudioPlayer : MonoBehaviour
{
}

public static class WorldStaticData
{
    // Explosion effect prefabs by particle index (0 is none).
    public static Transform[] prefabExplosions;

    // Blank placeholder prefabs (an object with its sound source) for the explosion indices.
    public static void Init()
    {
        if (prefabExplosions != null)
        {
            return;
        }
        // Kept under an inactive holder, as prefabs: only their copies take part in the scene.
        GameObject holder = new GameObject("WorldStaticData prefabs");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        prefabExplosions = new Transform[20];
        for (int i = 1; i < prefabExplosions.Length; i++)
        {
            GameObject go = MakeExplosion("prefabExplosion" + i.ToString(CultureInfo.InvariantCulture));
            go.transform.SetParent(holder.transform, false);
            prefabExplosions[i] = go.transform;
        }
    }

    internal static GameObject MakeExplosion(string _name)
    {
        GameObject go = new GameObject(_name);
        GameObject snd = new GameObject("Sound");
        snd.transform.SetParent(go.transform, false);
        snd.AddComponent<AudioSource>();
        snd.AddComponent<AudioPlayer>();
        return go;
    }
}

public class HitInfoDetails
{
    public Vector3 pos;
    public Vector3i blockPos;
    public BlockValue blockValue;
    public float distanceSq;

    public HitInfoDetails Clone()
    {
        return (HitInfoDetails)MemberwiseClone();
    }
}

public class WorldRayHitInfo
{
    public bool bHitValid;
    // The hit object's tag ("E_..." on entity colliders), or "B_Mesh" for a block.
    public string tag;
    public Transform transform;
    public Collider hitCollider;
    public HitInfoDetails hit = new HitInfoDetails();

    public WorldRayHitInfo Clone()
    {
        WorldRayHitInfo c = (WorldRayHitInfo)MemberwiseClone();
        c.hit = hit.Clone();
        return c;
    }
}

public static class Voxel
{
    // The result of the last Raycast.
    public static WorldRayHitInfo voxelRayHitInfo = new WorldRayHitInfo();

    // Casts a ray (world coordinates) against the colliders of the scene and the world's blocks;
    // the nearer hit wins.
    public static bool Raycast(World _world, Ray _ray, float _distance, int _layerMask, int _hitMask, float _sphereRadius)
    {
        WorldRayHitInfo info = new WorldRayHitInfo();
        voxelRayHitInfo = info;
        Vector3 dir = _ray.direction.normalized;
        float best = float.MaxValue;
        RaycastHit rh;
        if (Physics.Raycast(_ray.origin - Origin.position, dir, out rh, _distance, _layerMask, QueryTriggerInteraction.Ignore))
        {
            best = rh.distance;
            info.bHitValid = true;
            info.transform = rh.transform;
            info.hitCollider = rh.collider;
            info.tag = rh.collider.gameObject.tag;
            info.hit.pos = rh.point + Origin.position;
            info.hit.blockPos = World.worldToBlockPos(info.hit.pos - dir * 0.01f);
            info.hit.blockValue = _world != null ? _world.GetBlock(info.hit.blockPos) : BlockValue.Air;
        }
        Vector3i bp;
        float t;
        if (_world != null && BlockMarch(_world, _ray.origin, dir, Mathf.Min(_distance, best + 1e-3f), out bp, out t))
        {
            info.bHitValid = true;
            info.transform = null;
            info.hitCollider = null;
            info.tag = "B_Mesh";
            info.hit.pos = _ray.origin + dir * t;
            info.hit.blockPos = bp;
            info.hit.blockValue = _world.GetBlock(bp);
            best = t;
        }
        if (info.bHitValid)
        {
            info.hit.distanceSq = best * best;
        }
        return info.bHitValid;
    }

    // Walks the block cells along the ray (a grid traversal) to the first one that is not air.
    static bool BlockMarch(World _world, Vector3 _o, Vector3 _d, float _max, out Vector3i _pos, out float _t)
    {
        int x = Mathf.FloorToInt(_o.x), y = Mathf.FloorToInt(_o.y), z = Mathf.FloorToInt(_o.z);
        int sx = _d.x > 0f ? 1 : -1, sy = _d.y > 0f ? 1 : -1, sz = _d.z > 0f ? 1 : -1;
        float dx = _d.x != 0f ? Mathf.Abs(1f / _d.x) : float.MaxValue;
        float dy = _d.y != 0f ? Mathf.Abs(1f / _d.y) : float.MaxValue;
        float dz = _d.z != 0f ? Mathf.Abs(1f / _d.z) : float.MaxValue;
        float tx = _d.x != 0f ? ((sx > 0 ? x + 1 - _o.x : _o.x - x) * dx) : float.MaxValue;
        float ty = _d.y != 0f ? ((sy > 0 ? y + 1 - _o.y : _o.y - y) * dy) : float.MaxValue;
        float tz = _d.z != 0f ? ((sz > 0 ? z + 1 - _o.z : _o.z - z) * dz) : float.MaxValue;
        float t = 0f;
        while (t <= _max)
        {
            Vector3i p = new Vector3i(x, y, z);
            if (!_world.GetBlock(p).isair)
            {
                _pos = p;
                _t = t;
                return true;
            }
            if (tx <= ty && tx <= tz)
            {
                x += sx;
                t = tx;
                tx += dx;
            }
            else if (ty <= tz)
            {
                y += sy;
                t = ty;
                ty += dy;
            }
            else
            {
                z += sz;
                t = tz;
                tz += dz;
            }
        }
        _pos = Vector3i.zero;
        _t = 0f;
        return false;
    }
}

public class ItemActionAttack : ItemAction
{
    public static readonly FastTags<TagGroup.Global> RangedTag = FastTags<TagGroup.Global>.Parse("ranged");

    public enum EnumAttackMode
    {
        RealAndHarvesting,
        RealNoHarvesting,
        Simulate
    }

    public class AttackHitInfo
    {
        public FastTags<TagGroup.Global> WeaponTypeTag;
    }

    // The entity whose collider the ray hit, or null; the hit part is the collider's tag.
    public static Entity FindHitEntityNoTagCheck(WorldRayHitInfo hitInfo, out string hitPart)
    {
        hitPart = hitInfo != null ? hitInfo.tag : null;
        return hitInfo != null && hitInfo.transform != null ? hitInfo.transform.GetComponentInParent<Entity>() : null;
    }

    // Applies a hit: an entity hit takes the entity damage; a block hit takes the block damage
    // (times the material's bonus, over its hardness) and breaks when that reaches its MaxDamage.
    public static void Hit(WorldRayHitInfo hitInfo, int _attackerEntityId, EnumDamageTypes _damageType, float _blockDamage, float _entityDamage, float _staminaDamageMultiplier, float _weaponCondition, float _criticalHitChanceOLD, float _dismemberChance, string _attackingDeviceMadeOf, DamageMultiplier _damageMultiplier, List<string> _buffActions, AttackHitInfo _attackDetails, int _flags, int _actionExp, float _actionExpBonus, ItemActionAttack rangeCheckedAction, Dictionary<string, float> _toolBonuses, EnumAttackMode _attackMode, Dictionary<string, string> _hitSoundOverrides, int ownedEntityId, ItemValue damagingItemValue, bool _isDismemberHit, bool _isHeadHit, bool _isCriticalHit, List<string> _hitEffects)
    {
        if (hitInfo == null || !hitInfo.bHitValid)
        {
            return;
        }
        string part;
        Entity e = FindHitEntityNoTagCheck(hitInfo, out part);
        EntityAlive ea = e as EntityAlive;
        if (ea != null)
        {
            if (_attackMode != EnumAttackMode.Simulate)
            {
                ea.DamageEntity(new DamageSourceEntity(EnumDamageSource.External, _damageType, _attackerEntityId), Mathf.RoundToInt(_entityDamage), false, 1f);
            }
            return;
        }
        World w = GameManager.Instance != null ? GameManager.Instance.World : null;
        BlockValue bv = hitInfo.hit.blockValue;
        if (w == null || bv.isair || _attackMode == EnumAttackMode.Simulate)
        {
            return;
        }
        Vector3i pos = hitInfo.hit.blockPos;
        if (bv.ischild)
        {
            pos = bv.Block.multiBlockPos.GetParentPos(pos, bv);
            bv = w.GetBlock(pos);
        }
        Block b = bv.Block;
        float dmg = _blockDamage * (_damageMultiplier != null ? _damageMultiplier.Get(b.blockMaterial.DamageCategory) : 1f) / Mathf.Max(b.GetHardness(), 0.01f);
        bv.damage += Mathf.RoundToInt(dmg);
        w.SetBlockRPC(pos, bv.damage >= b.MaxDamage ? BlockValue.Air : bv);
    }
}

public class VehicleManager
{
    public static VehicleManager Instance;

    public readonly List<EntityVehicle> vehiclesActive = new List<EntityVehicle>();
    // Save records of the vehicles unloaded from the world.
    public readonly List<EntityCreationData> vehiclesUnloaded = new List<EntityCreationData>();

    public void AddTrackedVehicle(EntityVehicle _vehicle)
    {
        if (!vehiclesActive.Contains(_vehicle))
        {
            vehiclesActive.Add(_vehicle);
        }
    }

    // Stops tracking the vehicle; an unloaded one keeps its save record.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveTrackedVehicle(EntityVehicle _vehicle, EnumRemoveEntityReason _reason)
    {
        vehiclesActive.Remove(_vehicle);
        if (_reason == EnumRemoveEntityReason.Unloaded)
        {
            vehiclesUnloaded.Add(new EntityCreationData(_vehicle));
        }
    }

    // Save records of every vehicle: the active ones, then the unloaded ones.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<EntityCreationData> GetVehiclesECDList()
    {
        List<EntityCreationData> list = new List<EntityCreationData>();
        foreach (EntityVehicle v in vehiclesActive)
        {
            list.Add(new EntityCreationData(v));
        }
        list.AddRange(vehiclesUnloaded);
        return list;
    }
}

public class NavObject
{
    public string className;
    public Vector3 position;
    public bool hiddenOnCompass;
}

public class NavObjectManager
{
    public static readonly NavObjectManager Instance = new NavObjectManager();

    public readonly List<NavObject> NavObjectList = new List<NavObject>();

    public NavObject RegisterNavObject(string _className, Vector3 _position)
    {
        NavObject n = new NavObject();
        n.className = _className;
        n.position = _position;
        NavObjectList.Add(n);
        return n;
    }

    public void UnRegisterNavObject(NavObject _navObject)
    {
        NavObjectList.Remove(_navObject);
    }
}

namespace Audio
{
    // The server side of sound: plays a sound group on an entity for everyone near it. There is no
    // sound output here.
    public static class Server
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Play(Entity playOnEntity, string soundGroupName, float _occlusion, bool _signalOnly, float _volumeScale)
        {
        }
    }

    public static class Manager
    {
        // A sound at a world point for everyone near it.
        public static void BroadcastPlay(Vector3 _position, string _soundGroupName, float _occlusion)
        {
        }

        // A sound on an entity for everyone near it; on the server it goes through Server.Play.
        public static void BroadcastPlay(Entity _entity, string _soundGroupName)
        {
            ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (cm == null || cm.IsServer)
            {
                Server.Play(_entity, _soundGroupName, 0f, false, 1f);
            }
        }
    }
}

namespace Platform
{
    public interface IPlatform
    {
        PlayerInputManager Input { get; }
    }

    // The platform this process runs on; the host sets its Input.
    public class HostPlatform : IPlatform
    {
        public PlayerInputManager Input { get; set; }
    }

    public static class PlatformManager
    {
        public static IPlatform NativePlatform = new HostPlatform();
    }
}
