/*
 * Runs vehicle gun turrets from per-class lines in each loaded mod's vehicle text file. Update
 * reads the local player's seat and handles manual aim, fire, view and ammo keys. It also drives
 * auto defence for every gun switched on nearby, then eases each gun toward its wanted yaw and
 * elevation with motor, barrel-spin and belt animation. LateUpdate places the gunner camera and
 * OnGUI draws the HUD. Shots cast rays that pass through the own vehicle, take one round from
 * vehicle or player storage, deal damage and are sent over the network; remote shots and aim come
 * back through the static Remote methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace BriteNor
{
    /// <summary>
    /// The high execution order makes Unity run this behaviour's Update and LateUpdate after
    /// scripts with lower order, so the camera pose written in LateUpdate lands after theirs within
    /// a frame.
    /// </summary>
    [DefaultExecutionOrder(32050)]
    public class MzTurret : MonoBehaviour
    {
        /// <summary>
        /// True only for the frame's local player while he sits in a seat that mans a gun; Update
        /// clears it first thing every frame and sets it again.
        /// </summary>
        public static bool GunnerActive;

        /// <summary>
        /// Set before the files are read, so Build parses once per session even when no turret line
        /// is found; Update calls Build again only while it is false and nothing is loaded.
        /// </summary>
        static bool built;
        /// <summary>
        /// Main gun (index 0) per vehicle class name; a later mod's line for the same class
        /// replaces an earlier one.
        /// </summary>
        static readonly Dictionary<string, MzTurretCfg> cfgs = new Dictionary<string, MzTurretCfg>(StringComparer.Ordinal);
        static readonly Dictionary<string, List<MzTurretCfg>> extras = new Dictionary<string, List<MzTurretCfg>>(StringComparer.Ordinal); // turret2/3/4 per class
        /// <summary>
        /// Keys from Key(), not plain entity ids, so each gun of a vehicle is switched on or off on
        /// its own.
        /// </summary>
        static readonly HashSet<int> autoOn = new HashSet<int>();
        static readonly HashSet<int> impliedAuto = new HashSet<int>(); // auto switched on only because the gunner seat was empty
        static readonly List<MzTurretCfg> none = new List<MzTurretCfg>();
        public static MzTurret Inst;
        /// <summary>
        /// HUD text for the gun the local player mans, rebuilt from scratch each Update; empty when
        /// he mans none.
        /// </summary>
        public static string HudStatus = "";
        /// <summary>
        /// Running counters of auto shots, held shots and fallbacks to a lower target tier; this
        /// class only increments them.
        /// </summary>
        public static int AutoShots;
        public static int AutoHolds;
        public static int AutoPassed;
        const int LayerMask = -538750997;
        const int HitMask = 8;
        /// <summary>
        /// Indexed by camMode: 0 sight, 1 behind, 2 pilot seat, 3 bird's eye. A gun's views setting
        /// limits how many of these the view key cycles through.
        /// </summary>
        static readonly string[] ViewNames = new string[] { "Turret sight (L)", "Behind the turret (L)", "Pilot seat (L)", "Bird's eye (L, mouse wheel: distance)" };

        EntityPlayerLocal ply;
        /// <summary>
        /// One Rig per gun key, holding the node transforms and the live aim, fire, sound and belt
        /// state of that gun on that vehicle.
        /// </summary>
        readonly Dictionary<int, Rig> rigs = new Dictionary<int, Rig>();
        readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        readonly List<Entity> scratch = new List<Entity>();
        /// <summary>
        /// Rig of the gun the local player mans this frame, or null; LateUpdate and OnGUI act only
        /// when it is set.
        /// </summary>
        Rig mine;
        int camMode;
        /// <summary>
        /// Camera near clip plane saved before a close view lowers it to 0.05; -1 means nothing is
        /// saved and nothing needs restoring.
        /// </summary>
        float nearSaved = -1f;
        float noteUntil;
        string note = "";
        bool ammoWarned;
        Transform headBone;
        EntityPlayerLocal headOf;
        /// <summary>
        /// Last third-person camera yaw read by MouseAim; NaN means the next MouseAim call only
        /// takes a new baseline, so the gun does not jump by the whole camera angle.
        /// </summary>
        float lastYaw3P = float.NaN;
        /// <summary>
        /// Bird's eye camera distance in metres; the mouse wheel scales it and it resets to the
        /// gun's birdDist when that view is entered.
        /// </summary>
        float birdNow = 20f;
        /// <summary>
        /// Head renderers hidden for the pilot-seat view, paired by index with their original
        /// shadow mode in hidM so ShowHeadT can restore each one.
        /// </summary>
        readonly List<Renderer> hidR = new List<Renderer>();
        readonly List<ShadowCastingMode> hidM = new List<ShadowCastingMode>();
        float preciseLogAt = -99f, holdLogAt = -99f;
        /// <summary>
        /// Scratch for FindTarget: best enemy and best score in each of the four tiers, reset at
        /// the start of every search.
        /// </summary>
        readonly EntityAlive[] tierBest = new EntityAlive[4];
        readonly float[] tierScore = new float[4];
        readonly List<Entity> grp = new List<Entity>();
        readonly Dictionary<string, GameObject> casePrefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Spent cases in spawn order; Eject keeps at most 40 alive by destroying from the front.
        /// </summary>
        readonly Queue<MzCase> live = new Queue<MzCase>();

        // mesh names that belong to the head (hidden in the pilot-seat view)
        static bool HeadMesh(string n)
        {
            // Case-insensitive substring match, so names such as "Hat" or "EyeLeft" also count.
            n = n.ToLowerInvariant();
            return n.Contains("head") || n.Contains("hood") || n.Contains("hair") || n.Contains("mask")
                || n.Contains("helmet") || n.Contains("hat") || n.Contains("beard") || n.Contains("eye")
                || n.Contains("face");
        }
        /// <summary>
        /// Hides the head by switching it to shadows only, which keeps its shadow on the ground.
        /// Renderers already in that mode are skipped, so a second call each frame never records
        /// ShadowsOnly as an original mode.
        /// </summary>
        void HideHeadT(EntityPlayerLocal pl)
        {
            if (pl == null) return;
            foreach (SkinnedMeshRenderer r in pl.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (!HeadMesh(r.name) || r.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
                if (hidR.IndexOf(r) < 0) { hidR.Add(r); hidM.Add(r.shadowCastingMode); }
                r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
        }
        /// <summary>
        /// Restores every recorded renderer to its saved mode; ones destroyed meanwhile compare
        /// null and are skipped. Then both lists are cleared together so their indices stay paired.
        /// </summary>
        void ShowHeadT()
        {
            for (int i = 0; i < hidR.Count; i++) if (hidR[i] != null) hidR[i].shadowCastingMode = hidM[i];
            hidR.Clear(); hidM.Clear();
        }

        /// <summary>
        /// Reads lines of the form key=value. The prefix turret., turret2., turret3. or turret4.
        /// gives the gun index 0 to 3, and the rest of the key is the vehicle class. For example
        /// "turret3.myTruck=..." stores an extra gun with idx 2 for class myTruck. Lines without
        /// '=' or with another prefix are skipped. A failure inside one mod's file logs a warning
        /// and skips the rest of that mod only.
        /// </summary>
        public static void Build()
        {
            if (built) return;
            built = true;
            cfgs.Clear();
            extras.Clear();
            foreach (Mod mod in ModManager.GetLoadedMods())
            {
                try
                {
                    if (mod == null || string.IsNullOrEmpty(mod.Path)) continue;
                    string path = Path.Combine(mod.Path, "PellavioVehicle.txt");
                    if (!File.Exists(path)) continue;
                    string[] txt = File.ReadAllLines(path);
                    foreach (string line in txt)
                    {
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        string key = line.Substring(0, eq).Trim();
                        // StartsWith here uses the current culture; the prefixes are plain ASCII.
                        int idx = key.StartsWith("turret.") ? 0 : key.StartsWith("turret2.") ? 1 : key.StartsWith("turret3.") ? 2
                                : key.StartsWith("turret4.") ? 3 : -1;
                        if (idx < 0) continue;
                        string ent = key.Substring(key.IndexOf('.') + 1);
                        MzTurretCfg c = MzTurretCfg.Parse(ent, line.Substring(eq + 1).Trim(), mod.Path, mod.Name);
                        c.idx = idx;
                        if (idx == 0) cfgs[ent] = c;
                        else
                        {
                            List<MzTurretCfg> l;
                            if (!extras.TryGetValue(ent, out l)) extras[ent] = l = new List<MzTurretCfg>();
                            l.RemoveAll(q => q.idx == idx); // a re-packed mod line for the same gun replaces the old one
                            l.Add(c);
                        }
                    }
                }
                catch (Exception ex) { Log.Warning("[PellavioTurret] " + (mod != null ? mod.Name : "?") + ": " + ex.Message); }
            }
            // The log lists main-gun classes, then each class with extras and its seats shown
            // one-based. Extras of a class without a main turret line stay stored, but CfgFor then
            // finds no main gun, so ExtrasFor and Decode never reach them.
            if (cfgs.Count > 0)
                Log.Out("[PellavioTurret] turrets on " + cfgs.Count + " vehicle classes (" + string.Join(", ", new List<string>(cfgs.Keys).ToArray()) + ")");
            foreach (KeyValuePair<string, List<MzTurretCfg>> kv in extras)
            {
                foreach (MzTurretCfg k in kv.Value)
                {
                    if (!cfgs.ContainsKey(kv.Key))
                        Log.Warning("[PellavioTurret] turret" + (k.idx + 1) + "." + kv.Key + " has no turret." + kv.Key + " line: ignored");
                }
                Log.Out("[PellavioTurret] " + kv.Key + ": " + kv.Value.Count + " more gun(s), seats "
                    + string.Join(" ", kv.Value.ConvertAll(q => (q.seat + 1).ToString()).ToArray()));
            }
        }
        /// <summary>
        /// Builds lazily on first use. A class without a main turret. line has no turret at all,
        /// whatever extra lines it has.
        /// </summary>
        public static MzTurretCfg CfgFor(EntityVehicle v)
        {
            if (!built) Build();
            MzTurretCfg c;
            return v != null && v.EntityClass != null && cfgs.TryGetValue(v.EntityClass.entityClassName, out c) ? c : null;
        }
        // secondary guns (idx 1..3, from turret2..4 lines) of this vehicle class
        static List<MzTurretCfg> ExtrasFor(EntityVehicle v)
        {
            // Returns the shared empty list when there is nothing; callers only read it and must
            // not add to it.
            List<MzTurretCfg> l;
            return v != null && v.EntityClass != null && CfgFor(v) != null && extras.TryGetValue(v.EntityClass.entityClassName, out l)
                ? l : none;
        }
        // the gun one vehicle seat can man: main gun, a secondary gun, or null (an idle extra gunner seat)
        public static MzTurretCfg CfgForSeat(EntityVehicle v, int seat)
        {
            // The main gun is checked before the extras, so if an extra gun names the main gun's
            // seat, the main gun wins.
            MzTurretCfg m = CfgFor(v);
            if (m == null || seat < 0) return null;
            if (m.seat == seat) return m;
            foreach (MzTurretCfg e in ExtrasFor(v))
                if (e.seat == seat) return e;
            return null;
        }
        // auto-on state and rigs are per gun: negative keys carry the gun index
        static int Key(EntityVehicle v, MzTurretCfg c) { return c.idx == 0 ? v.entityId : -(v.entityId * 8 + c.idx); }
        static int Key(Rig r) { return Key(r.v, r.c); }
        // wire key back to (vehicle, gun cfg); false when the vehicle or gun is no longer ours
        static bool Decode(World w, int key, out EntityVehicle v, out MzTurretCfg c)
        {
            c = null;
            // Inverse of Key. For -9874: 9874/8 = 1234 by integer division and 9874%8 = 2.
            int id = key >= 0 ? key : -key / 8, gi = key >= 0 ? 0 : -key % 8;
            v = w != null ? w.GetEntity(id) as EntityVehicle : null;
            if (v == null) return false;
            MzTurretCfg m = CfgFor(v);
            if (m == null) return false;
            if (gi == 0) { c = m; return true; }
            foreach (MzTurretCfg e in ExtrasFor(v))
                if (e.idx == gi) { c = e; return true; }
            return false;
        }
        public static int VehIdOfKey(int key) { return key >= 0 ? key : -key / 8; }
        /// <summary>
        /// A seat counts as a gunner seat when the aircraft code says so, when it mans a turret
        /// gun, or when it is listed in the main config's gunners array, even without a gun of its
        /// own.
        /// </summary>
        public static bool IsGunner(EntityVehicle v, int seat)
        {
            if (MzAirPlanes.IsGunnerSeat(v, seat)) return true;
            MzTurretCfg c = CfgFor(v);
            return c != null && (CfgForSeat(v, seat) != null || Array.IndexOf(c.gunners, seat) >= 0);
        }
        public static bool IsMainGunner(EntityVehicle v, int seat) { MzTurretCfg c = CfgFor(v); return c != null && c.seat == seat; }
        /// <summary>
        /// Listed in the gunners array but manning no gun, so it is an idle extra gunner seat.
        /// </summary>
        public static bool IsExtraGunner(EntityVehicle v, int seat)
        {
            MzTurretCfg c = CfgFor(v);
            return c != null && CfgForSeat(v, seat) == null && Array.IndexOf(c.gunners, seat) >= 0;
        }
        public static bool HasTurret(EntityVehicle v) { return CfgFor(v) != null; }
        // a vehicle's gunner mod: the driver can only drive it, never man the swivel
        public static bool DriverOnlyDrives(EntityVehicle v) { MzTurretCfg c = CfgFor(v); return c != null && c.autoEmpty && c.seat != 0; }
        /// <summary>
        /// Looks up the plain vehicle id, which is the main gun's key, so extra guns are not
        /// covered; AutoOnSeat covers any gun.
        /// </summary>
        public static bool AutoOn(EntityVehicle v) { return v != null && autoOn.Contains(v.entityId); }
        public static bool AutoOnSeat(EntityVehicle v, int seat) { MzTurretCfg c = CfgForSeat(v, seat); return c != null && autoOn.Contains(Key(v, c)); }

        void Awake() { Inst = this; }

        /// <summary>
        /// Returns the cached rig while it belongs to the same vehicle object and its yaw node
        /// still exists; a destroyed Unity transform compares null, so a rebuilt vehicle gets a
        /// fresh rig. A failed lookup is not cached, so the next call tries again.
        /// </summary>
        Rig RigFor(EntityVehicle v, MzTurretCfg c)
        {
            int key = Key(v, c);
            Rig r;
            if (rigs.TryGetValue(key, out r) && r.v == v && r.yaw != null) return r;
            r = new Rig { v = v, c = c };
            rigs[key] = r;
            // Nodes are searched under the child named "M" when there is one, else under the
            // vehicle root.
            r.M = v.transform.Find("M") ?? v.transform;
            r.yaw = Find(r.M, c.yaw);
            r.pitch = Find(r.M, c.pitch);
            r.muzzle = Find(r.M, c.muzzle);
            r.cam = Find(r.M, c.cam);
            r.ok = r.yaw != null && r.pitch != null && r.muzzle != null;
            if (!r.ok)
            {
                // Only warns once more than 5 s of game time have passed, because RigFor is called
                // every frame while a player sits in the seat.
                if (Time.time > 5f) Log.Warning("[PellavioTurret] " + c.cls + ": turret nodes not found (" + c.yaw + " / " + c.pitch + " / " + c.muzzle + ")");
                rigs.Remove(key);
                return null;
            }
            if (!string.IsNullOrEmpty(c.spin))
            {
                r.spinT = Find(r.M, c.spin);
                if (r.spinT != null) r.spin0 = r.spinT.localRotation;
                else Log.Warning("[PellavioTurret] " + c.cls + ": spin node not found: " + c.spin);
            }
            // Rest poses; every frame the gun's rotations are built as rest pose times current
            // angle, so the model's own tilt is kept.
            r.yaw0 = r.yaw.localRotation;
            r.pitch0 = r.pitch.localRotation;
            r.pitchPos0 = r.pitch.localPosition;
            return r;
        }

        // ammunition belts in the feed chutes

        void BeltsUp(Rig r)
        {
            // Tried once per rig, whether or not any belt could be built.
            if (r.beltsTried || r.c.belts.Count == 0) return;
            r.beltsTried = true;
            r.belts = new List<Belt>();
            foreach (MzTurretCfg.BeltDef d in r.c.belts)
            {
                try
                {
                    // round prefabs cached across rigs
                    GameObject prefab;
                    // Prefab cache key is mod name plus mesh path; a missing prefab is cached as
                    // null so it is loaded and warned about only once.
                    string pk = r.c.modName + ":" + d.mesh;
                    if (!beltPrefabs.TryGetValue(pk, out prefab))
                    {
                        prefab = DataLoader.LoadAsset<GameObject>(AssetRef(r.c.modName, d.mesh));
                        beltPrefabs[pk] = prefab;
                        if (prefab == null) Log.Warning("[PellavioTurret] belt round not found: " + d.mesh);
                    }
                    Transform node = Find(r.M, d.node);
                    if (prefab == null || node == null) continue;
                    Belt b = new Belt { d = d, node = node, cum = new float[d.pts.Length] };
                    // cum[i] is the path length from the first point to point i. For points
                    // (0,0,0), (0,0,0.3), (0,0.4,0.3) the values are 0, 0.3, 0.7 and len is 0.7.
                    for (int i = 1; i < d.pts.Length; i++) b.cum[i] = b.cum[i - 1] + Vector3.Distance(d.pts[i - 1], d.pts[i]);
                    b.len = b.cum[d.pts.Length - 1];
                    // One round per pitch along the path plus one. With len 0.7 and pitch 0.1:
                    // floor(7)+1 = 8 rounds.
                    int n = Mathf.Max(1, Mathf.FloorToInt(b.len / d.pitch) + 1);
                    b.rounds = new Transform[n];
                    Transform parent = new GameObject("MzBelt_" + d.ammo).transform;
                    parent.SetParent(node, false);
                    for (int i = 0; i < n; i++)
                    {
                        GameObject go = UnityEngine.Object.Instantiate(prefab, parent);
                        go.name = "MzBeltRound";
                        // Colliders are stripped so the belt rounds never block the gun's own rays
                        // or the vehicle.
                        foreach (Collider col in go.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(col);
                        go.transform.localScale = Vector3.one * d.scale;
                        go.transform.localRotation = Quaternion.identity;
                        b.rounds[i] = go.transform;
                    }
                    r.belts.Add(b);
                }
                catch (Exception ex) { Log.Warning("[PellavioTurret] belt: " + ex.Message); }
            }
            if (r.belts.Count > 0) Log.Out("[PellavioTurret] " + r.c.cls + ": " + r.belts.Count + " ammunition belts in the feed chutes");
        }
        // one round left the barrel: the belt it is linked to advances one pitch
        void Feed(Rig r, string ammo)
        {
            if (r.belts == null || string.IsNullOrEmpty(ammo)) return;
            foreach (Belt b in r.belts)
                if (b.d.ammo == ammo) b.pending = Mathf.Min(b.pending + b.d.pitch, b.d.pitch * 3f);
        }
        // the coax advances the belts that feed it
        void FeedCoax(Rig r)
        {
            if (r.belts == null) return;
            foreach (Belt b in r.belts)
                if (b.d.ammo == "coax" || Array.IndexOf(r.c.coaxAmmo, b.d.ammo) >= 0)
                    b.pending = Mathf.Min(b.pending + b.d.pitch, b.d.pitch * 3f);
        }
        // world point at arc-length s, clamped to the path ends
        static Vector3 OnPath(Belt b, float s)
        {
            // Linear interpolation inside the segment that holds s. The 1e-5 floor keeps a
            // zero-length segment from dividing by zero. Past the end, the last point is returned.
            Vector3[] p = b.d.pts;
            if (s <= 0f) return p[0];
            for (int i = 1; i < p.Length; i++)
                if (s <= b.cum[i])
                {
                    float t = (s - b.cum[i - 1]) / Mathf.Max(1e-5f, b.cum[i] - b.cum[i - 1]);
                    return Vector3.Lerp(p[i - 1], p[i], t);
                }
            return p[p.Length - 1];
        }
        static Quaternion NoseAt(Belt b, float s)
        {
            // Uses one nose direction per path point, indexed by the same cumulative lengths as
            // the points, and slerps between neighbours. The round's forward axis is turned onto
            // that direction.
            Vector3[] n = b.d.nose;
            Vector3 dir = n[0];
            if (s > 0f)
            {
                dir = n[n.Length - 1];
                for (int i = 1; i < n.Length; i++)
                    if (s <= b.cum[i])
                    {
                        float t = (s - b.cum[i - 1]) / Mathf.Max(1e-5f, b.cum[i] - b.cum[i - 1]);
                        dir = Vector3.Slerp(n[i - 1], n[i], t);
                        break;
                    }
            }
            return Quaternion.FromToRotation(Vector3.forward, dir);
        }
        /// <summary>
        /// Runs every frame for each rig with belts. The belts are built only once the camera first
        /// comes within 80 m.
        /// </summary>
        void BeltsTick(Rig r, float dt, Vector3 camPos)
        {
            if (r.c.belts.Count == 0 || r.yaw == null) return;
            if (!r.beltsTried)
            {
                if ((r.yaw.position - camPos).sqrMagnitude > 80f * 80f) return; // far away: build the belts only when the camera comes close
                BeltsUp(r);
            }
            if (r.belts == null) return;
            foreach (Belt b in r.belts)
            {
                bool coax = b.d.ammo == "coax" || Array.IndexOf(r.c.coaxAmmo, b.d.ammo) >= 0;
                // One pitch of travel takes about three-quarters of the time between shots, capped
                // at 0.22 s. At 600 rpm that is 45/600 = 0.075 s; at 100 rpm it would be 0.45 s,
                // so the cap gives 0.22 s.
                float stepT = Mathf.Min(0.22f, 45f / Mathf.Max(30f, coax ? r.c.coaxRpm : r.c.rpm));
                if (b.pending > 0f)
                {
                    // Moves at most pitch*dt/stepT this frame, so a full pitch takes stepT
                    // seconds. Wrapping phase back by one pitch shifts every round back one slot,
                    // which looks seamless because all rounds are alike.
                    float m = Mathf.Min(b.pending, b.d.pitch * dt / stepT);
                    b.phase += m;
                    b.pending -= m;
                    if (b.phase >= b.d.pitch) b.phase -= b.d.pitch;
                    b.dirty = true;
                }
                if (!b.dirty) continue;
                b.dirty = false;
                // Round i sits at arc length i*pitch + phase. A round pushed past the end of the
                // path is hidden until the wrap brings it back.
                for (int i = 0; i < b.rounds.Length; i++)
                {
                    Transform t = b.rounds[i];
                    if (t == null) continue;
                    float s = i * b.d.pitch + b.phase;
                    bool vis = s <= b.len + 1e-4f;
                    if (t.gameObject.activeSelf != vis) t.gameObject.SetActive(vis);
                    if (!vis) continue;
                    t.localPosition = OnPath(b, s);
                    if (b.d.nose != null) t.localRotation = NoseAt(b, s);
                }
            }
        }

        // "core:<path>" points at the file our mod ships; anything else is the named mod folder
        public static string AssetRef(string modName, string path)
        {
            // The "core:" prefix is dropped and the rest is resolved in the core mod's folder. If
            // the core mod cannot be read, a fixed folder name is used instead.
            if (path != null && path.StartsWith("core:", StringComparison.OrdinalIgnoreCase))
            {
                string cm = "BriteNor";
                try { if (MzCoreReg.Self != null) cm = MzCoreReg.Self.Name; } catch { }
                return "#@modfolder(" + cm + "):" + path.Substring(5);
            }
            return "#@modfolder(" + modName + "):" + path;
        }

        // pivot, axis and current angle of the main gun's traverse, read-only
        public static bool YawFrame(EntityVehicle v, out Vector3 pivot, out Vector3 axis, out float deg)
        {
            pivot = axis = Vector3.zero;
            deg = 0f;
            Rig r;
            // Only the main gun's rig is found, because its key is the plain vehicle id. Returns
            // false with zeroed outputs when that rig is not built.
            if (Inst == null || v == null || !Inst.rigs.TryGetValue(v.entityId, out r) || r.v != v || r.yaw == null) return false;
            pivot = r.yaw.position;
            axis = r.yaw.up;
            deg = r.yawNow;
            return true;
        }

        /// <summary>
        /// Depth-first search by exact name that includes t itself. The first match in child order
        /// wins.
        /// </summary>
        static Transform Find(Transform t, string n)
        {
            if (t.name == n) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform r = Find(t.GetChild(i), n);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Order inside a frame: seat and key input, then auto defence, then the animation of every
        /// rig. The animation loop therefore moves guns toward the wanted angles set earlier in the
        /// same frame.
        /// </summary>
        void Update()
        {
            GunnerActive = false;
            HudStatus = "";
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            // Without a world (menu or between sessions) all auto states and rigs are dropped, so
            // a new session starts with every gun on manual.
            if (w == null) { autoOn.Clear(); rigs.Clear(); mine = null; return; }
            if (!built && cfgs.Count == 0) Build();
            if (cfgs.Count == 0) return;
            EntityPlayerLocal p = w.GetPrimaryPlayer();
            if (p == null) return;
            // A different primary player object makes the manned rig unknown, so it is looked up
            // again.
            if (p != ply) { ply = p; mine = null; }
            EntityVehicle veh = p.AttachedToEntity as EntityVehicle;
            int seat = veh != null ? veh.FindAttachSlot(p) : -1;
            MzTurretCfg main = veh != null ? CfgFor(veh) : null;
            MzTurretCfg c = CfgForSeat(veh, seat);
            MzTurretCfg myG = c != null ? c : main; // control scheme: the one I man, else my own gun (remote switch)
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(p);
            // Menus count as open when the UI is missing, so no gun input is read then.
            bool menus = ui == null || ui.windowManager == null || ui.windowManager.IsModalWindowOpen() || ui.windowManager.IsInputActive();

            Rig mr = myG != null ? RigFor(veh, myG) : null;
            // Rig of the vehicle's main gun, reused when the player's own gun is the main gun.
            // Used for the empty-seat auto switch and the driver's auto toggle.
            Rig driverR = main == null ? null : (myG == main ? mr : RigFor(veh, main));
            bool my = mr != null && c != null;
            int myK = mr != null ? Key(mr) : 0, drvK = driverR != null ? Key(driverR) : 0;
            // Leaving a gun, or moving to another one, restores the camera clip plane and re-seeds
            // the mouse baseline.
            if (mr != mine || !my) { if (mine != null && (!my || mr != mine)) LeaveSight(); }
            if (!my && hidR.Count > 0) ShowHeadT();
            // mine is only set when the player sits in a gun's own seat. A driver whose gun is
            // looked up through the remote switch does not count as manning it.
            mine = my ? mr : null;
            GunnerActive = my;

            // a gunner taking a seat whose gun was on auto only because it was empty takes over by hand
            if (my && myG.autoEmpty && impliedAuto.Remove(myK)) { autoOn.Remove(myK); Note("Gunner aboard: manual control"); Log.Out("[PellavioTurret] " + myG.cls + " gunner aboard: auto handed over (manual)"); }

            // the driver rides and the main gunner seat is empty: auto defence for the main gun
            if (driverR != null && main.autoEmpty && seat == 0 && seat != main.seat)
            {
                Entity occ = null;
                try { occ = veh.GetAttached(main.seat); } catch { }
                if (occ == null && !autoOn.Contains(drvK)) { autoOn.Add(drvK); impliedAuto.Add(drvK); Note("Gunner seat empty: auto defence ON"); Log.Out("[PellavioTurret] " + main.cls + " auto on (gunner seat empty)"); }
                else if (occ != null && impliedAuto.Remove(drvK)) { autoOn.Remove(drvK); Log.Out("[PellavioTurret] " + main.cls + " gunner aboard: auto handed over (manual)"); }
            }
            // auto toggle: the gunner for his own gun, the driver for a main gun that does not go auto on its own
            Rig eye = my ? mr : (driverR != null && seat == 0 && !main.autoEmpty ? driverR : null);
            if (eye != null && !menus && MzKeys.Down(eye.c.autoKey, KeyCode.Z, MzKeys.TurretAuto))
            {
                int ek = Key(eye);
                bool turnOn = !autoOn.Contains(ek);
                if (turnOn) autoOn.Add(ek); else autoOn.Remove(ek);
                impliedAuto.Remove(ek);
                string tag = eye.c.idx == 0 ? "" : " (" + MzCoreReg.SeatNameFor(veh, eye.c.seat) + ")";
                Note(turnOn ? "Auto turret" + tag + ": ON" : "Auto turret" + tag + ": OFF (manual)");
                Log.Out("[PellavioTurret] " + eye.c.cls + " gun " + (eye.c.idx + 1) + " auto " + (turnOn ? "on" : "off"));
            }

            if (my)
            {
                if (!menus && MzIn.KeyDown(KeyCode.L, MzKeys.View))
                {
                    // Cycles through the first views entries of ViewNames; with views 2 the key
                    // only toggles between sight and behind.
                    camMode = (camMode + 1) % myG.views;
                    Note(ViewNames[camMode]);
                    if (camMode == 3) birdNow = myG.birdDist;
                    Log.Out("[PellavioTurret] view " + ViewNames[camMode]);
                }
                if (!menus && camMode == 3)
                {
                    float scroll = Input.mouseScrollDelta.y;
                    // Each wheel notch scales the distance by 12 percent, within 6 to 80 m. From
                    // 20 m one notch forward gives 17.6 m and one back gives 22.4 m.
                    if (scroll != 0f) birdNow = Mathf.Clamp(birdNow * (1f - 0.12f * scroll), 6f, 80f);
                }
                if (!menus && MzIn.KeyDown(KeyCode.LeftAlt, MzKeys.TurretAmmo) && myG.ammo.Length > 1)
                {
                    // Cycles the gun's ammo list; the index is kept on the rig, so it lasts while
                    // the rig does.
                    mr.ammoIdx = (mr.ammoIdx + 1) % myG.ammo.Length;
                    Note("Ammo: " + AmmoName(myG.ammo[mr.ammoIdx]));
                }

                bool auto = autoOn.Contains(myK);
                // Stamping localAt every frame while manned makes the animation loop send this
                // gun's aim to the network.
                mr.localAt = Time.time;
                if (!auto) MouseAim(mr, menus);
                if (myG.converge && !auto) ConvPoint(w, mr); // spotter mode: keep the convergence point to the aiming mouse
                if (!auto && !menus && Input.GetMouseButton(0)) TryFire(w, p, mr, true);
                if (!auto && !menus && myG.HasCoax && Input.GetMouseButton(1)) TryCoax(w, p, mr, true);
                // On auto the HUD shows the ammo auto last chose, which can differ from the manual
                // selection.
                string live = auto && !string.IsNullOrEmpty(mr.autoAmmo) ? mr.autoAmmo : CurAmmo(mr);
                HudStatus = (auto ? "AUTO" : "MANUAL") + "   " + AmmoName(live) + ": " + AmmoCount(p, veh, live);
                if (myG.HasCoax)
                {
                    string ca = CoaxAmmo(p, mr);
                    HudStatus += "   COAX " + (ca != null ? AmmoName(ca) + ": " + AmmoCount(p, veh, ca) : "no coax ammo");
                }
            }
            else lastYaw3P = float.NaN; // re-serving a gun re-seeds the mouse baseline

            // auto defence for every gun on auto within 120 m of the local player; a client only runs
            // the vehicles it rides or owns, and only while the gun's seat is empty or his own
            if (autoOn.Count > 0)
            {
                // Keys whose vehicle or gun no longer decodes, or whose vehicle is dead, are
                // collected and removed after the loop, because a HashSet cannot change while it
                // is being enumerated.
                List<int> lost = null;
                foreach (int k in autoOn)
                {
                    EntityVehicle veh2; MzTurretCfg cfg2;
                    if (!Decode(w, k, out veh2, out cfg2) || veh2.IsDead()) { (lost ?? (lost = new List<int>())).Add(k); continue; }
                    // Guns more than 120 m from the local player are not run by this machine.
                    if ((veh2.position - p.position).sqrMagnitude > 120f * 120f) continue;
                    if (w.IsRemote() && !ClientRuns(veh2, p)) continue;
                    Entity occ = null;
                    try { occ = veh2.GetAttached(cfg2.seat); } catch { }
                    // An occupied gun seat blocks auto here unless the occupant is the local
                    // player himself.
                    if (occ != null && occ.entityId != p.entityId) continue;
                    Rig sr = RigFor(veh2, cfg2);
                    if (sr != null) AutoTick(w, p, sr);
                }
                if (lost != null) foreach (int k in lost) autoOn.Remove(k);
            }

            float dt = Time.deltaTime;
            foreach (KeyValuePair<int, Rig> kv in rigs)
            {
                Rig r = kv.Value;
                if (r.yaw == null) continue;
                float y0 = r.yawNow, e0 = r.elevNow;
                // The gun moves toward its wanted angles at its own speed. Elevation is clamped to
                // the limits for the current traverse angle, which lets the lower limit vary
                // around the ring.
                r.yawNow = MzTurretMath.Step(r.yawNow, r.wantYaw, r.c.yawSpeed, dt);
                r.elevNow = MzTurretMath.Step(r.elevNow, Mathf.Clamp(r.wantElev, r.c.EMin(r.yawNow), r.c.emax), r.c.pitchSpeed, dt);
                r.yaw.localRotation = r.yaw0 * Quaternion.Euler(0f, r.yawNow, 0f);
                r.pitch.localRotation = r.pitch0 * Quaternion.Euler(-r.elevNow, 0f, 0f);
                // Recoil set by Fx springs back at 0.5 m/s, so the usual 0.06 m kick settles in
                // 0.12 s. The pitch node is pushed back along its rest forward axis by the current
                // kick.
                r.kick = Mathf.MoveTowards(r.kick, 0f, dt * 0.5f);
                r.pitch.localPosition = r.pitchPos0 - (r.pitch0 * Vector3.forward) * r.kick;
                // how hard the drive is working; the sounds settle in, and drop only when the coast is over
                r.moveFor = dt > 0f ? Mathf.Max(Mathf.Abs(Mathf.DeltaAngle(y0, r.yawNow)) / Mathf.Max(1f, r.c.yawSpeed),
                                                Mathf.Abs(r.elevNow - e0) / Mathf.Max(1f, r.c.pitchSpeed)) / dt : 0f;
                Motor(r, dt);
                if (r.spinT != null) // barrel spin-up while firing, spin-down over ~1.5 s
                {
                    // Spins while the last shot is younger than two shot intervals plus 0.1 s; at
                    // 600 rpm that window is 0.3 s. Spin-up to spinRpm takes 0.4 s and spin-down
                    // 1.5 s.
                    bool wants = Time.time - r.lastFire < 60f / Mathf.Max(30f, r.c.rpm) * 2f + 0.1f;
                    r.spinNow = Mathf.MoveTowards(r.spinNow, wants ? r.c.spinRpm : 0f, r.c.spinRpm * dt / (wants ? 0.4f : 1.5f));
                    if (r.spinNow > 0f)
                    {
                        // rpm times 6 gives degrees per second, since 360/60 = 6.
                        r.spinAng = Mathf.Repeat(r.spinAng + r.spinNow * 6f * dt, 360f);
                        r.spinT.localRotation = r.spin0 * Quaternion.Euler(0f, 0f, r.spinAng);
                    }
                }
                if (r.c.belts.Count > 0)
                {
                    Vector3 camAbs = ply != null && ply.playerCamera != null ? ply.playerCamera.transform.position
                                   : UnityEngine.Camera.main != null ? UnityEngine.Camera.main.transform.position : r.yaw.position;
                    BeltsTick(r, dt, camAbs);
                }
                // Only guns aimed locally in the last 0.5 s send aim; mirrored guns are not sent
                // back out.
                if (Time.time - r.localAt < 0.5f) SendAim(r);
            }
        }

        /// <summary>
        /// Takes the change of the third-person camera yaw as traverse and the camera pitch as
        /// elevation change. It then zeroes the camera pitch every frame, so the view stays level
        /// while the mouse still steers.
        /// </summary>
        void MouseAim(Rig r, bool menu)
        {
            vp_FPCamera fp = ply.vp_FPCamera;
            if (fp == null) return;
            if (float.IsNaN(lastYaw3P)) { lastYaw3P = fp.yaw3P; fp.pitch3P = 0f; return; }
            float dy = Mathf.DeltaAngle(lastYaw3P, fp.yaw3P), dp = fp.pitch3P;
            lastYaw3P = fp.yaw3P;
            fp.pitch3P = 0f; // keep the looking position
            if (menu) return;
            // Wraps the wanted yaw into -180..180. Example: 170 + 20 gives Repeat(370, 360) = 10,
            // minus 180 = -170.
            r.wantYaw = Mathf.Repeat(r.wantYaw + dy + 180f, 360f) - 180f;
            r.wantElev = Mathf.Clamp(r.wantElev - dp, r.c.EMin(r.wantYaw), r.c.emax);
            r.localAt = Time.time;
        }

        // a client runs a vehicle's turrets when he rides it, or owns it while nobody drives it
        public static bool ClientRuns(EntityVehicle v, EntityPlayerLocal p)
        {
            if (v == null || p == null) return false;
            if (p.AttachedToEntity == v) return true;
            // The game call can throw, and a throw counts as not running.
            try { return v.LocalPlayerIsOwner() && v.AttachedMainEntity == null; }
            catch { return false; }
        }

        /// <summary>
        /// Per-frame auto brain for one gun. It learns a stop window, keeps or reacquires a target
        /// every 0.3 s, and aims at it. It then fires only when the gun is on target, inside its
        /// limits and no player is in the way.
        /// </summary>
        void AutoTick(World w, EntityPlayerLocal p, Rig r)
        {
            // observed aim motion between frames widens or narrows the stop window
            if (r.autoWantFrame == Time.frameCount - 1)
            {
                float nd = Mathf.DeltaAngle(r.autoWant, r.wantYaw);
                if (nd < -0.5f) r.stopHi = r.wantYaw;
                else if (nd > 0.5f) r.stopLo = r.wantYaw;
                else
                {
                    if (r.autoWant > r.stopHi + 0.5f) r.stopHi = float.NaN;
                    if (r.autoWant < r.stopLo - 0.5f) r.stopLo = float.NaN;
                }
            }
            // Scene positions plus Origin.position give absolute world positions; entity positions
            // and the ray casts work in these.
            Vector3 muzAbs = r.muzzle.position + Origin.position;
            EntityAlive t = r.targetId >= 0 ? w.GetEntity(r.targetId) as EntityAlive : null;
            // A dead target, or one beyond autoRange, is dropped at once, which forces a rescan
            // this frame.
            if (t != null && (t.IsDead() || (t.position - muzAbs).sqrMagnitude > r.c.autoRange * r.c.autoRange)) t = null;
            if (Time.time >= r.nextScan || t == null)
            {
                r.nextScan = Time.time + 0.3f;
                if (t != null && !CanSee(w, r.v, muzAbs, t)) t = null;                                   // lost sight: reacquire now
                // A target blocked from firing for over 0.3 s is put on the pass-over list for 1.5
                // s, where FindTarget ranks it low.
                if (t != null && r.heldSince >= 0f && Time.time - r.heldSince > 0.3f)
                { r.passOver[t.entityId] = Time.time + 1.5f; t = null; }                                  // held 0.3 s: drop him, pass him for a while
                // A target beyond the stop window is kept for up to 3 s. In that time any tier-0
                // target with a clear shot replaces it; after that it is passed over.
                if (t != null && r.pastSince >= 0f)                                                       // a live target outside the stop window
                {
                    if (Time.time - r.pastSince > 3f)
                    { r.passOver[t.entityId] = Time.time + 1.5f; t = null; }
                    else { int ft; EntityAlive b2 = FindTarget(w, r, muzAbs, out ft); if (b2 != null && ft == 0) t = b2; }
                }
                if (t == null) t = FindTarget(w, r, muzAbs, out _);
                // A new or lost target restarts both the hold and the outside-window clocks.
                if (t == null || t.entityId != r.targetId) { r.heldSince = -1f; r.pastSince = -1f; }
                r.targetId = t != null ? t.entityId : -1;
            }
            if (t == null) return;
            bool close = PlayerNear(w, t, 4f, r.v);
            // Aim points are absolute world positions, so Origin.position is subtracted to get the
            // scene position AimAt works in.
            Vector3 aim = AutoAimPoint(r, t, close, muzAbs) - Origin.position;
            if (r.c.converge) // auto sets the convergence point to its own aim
            { r.convAbs = aim + Origin.position; r.convAt = r.convAutoAt = Time.time; r.convFrame = Time.frameCount; }
            AimAt(r, aim, out float yError, out float eError);
            r.wantYaw = yError; r.wantElev = eError; r.localAt = Time.time;
            r.autoWant = yError; r.autoWantFrame = Time.frameCount;
            // Firing tolerance: 0.8° in yaw and elevation when a player is near the target, else
            // 2.5° yaw and 3° elevation.
            float fa = close ? 0.8f : 2.5f;
            // The shot is held when the target needs more than 1° beyond the elevation limits; the
            // drive is never pushed across them.
            if (eError < r.c.EMin(yError) - 1f || eError > r.c.emax + 1f)
            { AutoHolds++; if (r.heldSince < 0f) r.heldSince = Time.time; return; }                    // beyond the elevation limit: never forces across it
            if (!YawOk(r, yError))
            { if (r.pastSince < 0f) r.pastSince = Time.time; return; }                                 // outside the stop window
            r.pastSince = -1f;
            if (Mathf.Abs(Mathf.DeltaAngle(r.yawNow, yError)) > fa
                || Mathf.Abs(r.elevNow - Mathf.Clamp(eError, r.c.EMin(yError), r.c.emax)) > (close ? 0.8f : 3f)) return;
            // Close protection: a player within 4 m of the target gets single unspread head shots
            // at most every 0.45 s. They come from the first non-explosive ammo in stock out of
            // current, auto AP and auto HE, and no shot is fired while a player is within 0.9 m of
            // the line.
            if (close)
            {
                if (Time.time < r.nextPrecise) return;
                if (PlayerOnPath(w, muzAbs, aim + Origin.position, 0.9f, r.v)) { Held(r, t); return; }
                string pk = null;
                foreach (string cand in new string[] { CurAmmo(r), r.c.autoAP, r.c.autoHE })
                    if (!string.IsNullOrEmpty(cand) && !Explosive(cand) && AmmoCount(p, r.v, cand) > 0) { pk = cand; break; }
                if (pk == null) { HoldNote(t); return; }
                r.nextPrecise = Time.time + 0.45f;
                r.precise = true;
                r.autoAmmo = pk;
                // precise is cleared in finally, so an exception inside TryFire cannot leave later
                // auto shots without spread.
                try { TryFire(w, p, r, false, pk); }
                finally { r.precise = false; }
                if (Time.time - preciseLogAt > 10f) { preciseLogAt = Time.time; Log.Out("[PellavioTurret] close protection: single head shots at " + t.EntityName + " (a player is within 4 m of it)"); }
                return;
            }
            // destructibility pick: tough, or inside a group
            if (Time.time >= r.nextPick || r.pickFor != t.entityId)
            {
                r.nextPick = Time.time + 0.5f;
                r.pickFor = t.entityId;
                bool tough = Tough(t, r.c);
                bool pack = GroupAround(w, t, r.c) >= r.c.groupN;
                float dist = (t.position - muzAbs).magnitude;
                // pick 2 means AP first, for a tough target. Pick 1 means HE first, for a group of
                // at least groupN or a default far target. Pick 0 means coax, when the gun has one
                // and the target is closer than coaxAuto.
                r.pick = tough ? 2 : pack ? 1 : r.c.HasCoax && r.c.coaxAuto > 0f && dist < r.c.coaxAuto ? 0 : 1;
            }
            // The line check is also run from the coax muzzle, because the coax may fire instead.
            if (PlayerInLine(w, muzAbs, t, r.v) || (r.c.HasCoax && PlayerInLine(w, CoaxMuzzle(r) + Origin.position, t, r.v)))
            { Held(r, t); return; }
            if (r.pick == 0 && TryCoax(w, p, r, false)) return;
            string pref = r.pick == 2 ? r.c.autoAP : r.c.autoHE, alt = r.pick == 2 ? r.c.autoHE : r.c.autoAP;
            string pick = !string.IsNullOrEmpty(pref) && AmmoCount(p, r.v, pref) > 0 ? pref
                        : !string.IsNullOrEmpty(alt) && AmmoCount(p, r.v, alt) > 0 ? alt : null;
            // With neither AP nor HE in stock the coax is tried. Otherwise the current ammo is
            // used, and TryFire may still switch to any type in stock.
            if (pick == null) { if (r.c.HasCoax && TryCoax(w, p, r, false)) return; pick = CurAmmo(r); }
            r.autoAmmo = pick;
            TryFire(w, p, r, false, pick);
        }
        // where the gun has to point (pitch frame) to hit a point in world space
        static void AimAt(Rig r, Vector3 tgtWorld, out float y, out float e)
        {
            // The target is brought into the yaw node's parent space and its rest rotation is
            // undone. The direction is taken from the yaw pivot, and MzTurretMath.Aim is given the
            // pitch pivot offset pitchPos0.
            Transform par = r.yaw.parent;
            Vector3 rel = par != null ? par.InverseTransformPoint(tgtWorld) : tgtWorld;
            Vector3 d = Quaternion.Inverse(r.yaw0) * (rel - r.yaw.localPosition);
            MzTurretMath.Aim(Vector3.zero, r.pitchPos0, d, out y, out e);
            // fold a tilted elevation joint back in
            if (r.pitch0 != Quaternion.identity)
            {
                // For a pitch node with a rest tilt, the direction is turned back by the found
                // yaw, taken relative to the pitch pivot, and put into the untilted pitch frame.
                // Then elevation is atan2(up, forward); the 0.01 floor on forward keeps it within
                // ±90°.
                Vector3 d2 = Quaternion.Inverse(r.pitch0) * (Quaternion.Euler(0f, -y, 0f) * d - r.pitchPos0);
                e = Mathf.Atan2(d2.y, Mathf.Max(0.01f, d2.z)) * Mathf.Rad2Deg;
            }
        }
        Vector3 AutoAimPoint(Rig r, EntityAlive t, bool close, Vector3 muzAbs)
        {
            Vector3 head = t.getHeadPosition(), chest = t.getChestPosition();
            if (close) return head; // a player is near the target: the gun shoots the head
            // Explosive rounds chosen by auto aim at the chest.
            if (!string.IsNullOrEmpty(r.autoAmmo) && r.pick != 0 && Explosive(r.autoAmmo)) return chest;
            // bullets aim at the head, blending to the chest as the spread disc at this range outgrows the head
            bool coax = r.pick == 0 && r.c.HasCoax;
            float sp = coax ? r.c.coaxSpread : r.c.spread;
            // Spread disc radius at the head's range over 0.13 m, less one, over 1.5. Example:
            // spread 0.5°, 20 m gives disc 0.175 m and 23 percent of the way to the chest; at 60 m
            // the disc is 0.52 m and the value clamps to full chest aim. Full head aim holds while
            // the disc is 0.13 m or less.
            float sink = Mathf.Clamp01(((head - muzAbs).magnitude * Mathf.Tan(Mathf.Max(0f, sp) * Mathf.Deg2Rad) / 0.13f - 1f) / 1.5f);
            return Vector3.Lerp(head, chest, sink);
        }
        // a player riding the gunner's own vehicle is never an obstacle between it and its target
        static bool Rides(EntityPlayer q, EntityVehicle own)
        { return own != null && q.AttachedToEntity != null && q.AttachedToEntity.entityId == own.entityId; }
        // a player standing inside a r-metre sphere around a target
        static bool PlayerNear(World w, EntityAlive t, float r, EntityVehicle own = null)
        {
            List<EntityPlayer> ps = w.Players.list;
            Vector3 tp = t.position;
            for (int i = 0; i < ps.Count; i++)
            {
                EntityPlayer q = ps[i];
                if (q == null || q.IsDead() || Rides(q, own)) continue; // riders are the vehicle, not bystanders
                if ((q.position - tp).sqrMagnitude < r * r) return true;
            }
            return false;
        }
        // a player's head, chest or hips inside the tube of radius rad along the aim ray
        static bool PlayerOnPath(World w, Vector3 fromAbs, Vector3 toAbs, float rad, EntityVehicle own = null)
        {
            Vector3 d = toAbs - fromAbs;
            float L = d.magnitude;
            if (L < 0.1f) return false;
            d /= L;
            List<EntityPlayer> ps = w.Players.list;
            for (int i = 0; i < ps.Count; i++)
            {
                EntityPlayer q = ps[i];
                if (q == null || q.IsDead() || Rides(q, own)) continue;
                Vector3[] bp = { q.getHeadPosition(), q.getChestPosition(), q.position + Vector3.up * 0.5f };
                foreach (Vector3 pt in bp)
                {
                    float t = Vector3.Dot(pt - fromAbs, d);
                    if (t < 0f || t > L + 2f) continue;
                    if ((fromAbs + d * t - pt).sqrMagnitude < rad * rad) return true;
                }
            }
            return false;
        }
        // the item has an Explosion block (an item that cannot be read counts as explosive)
        static bool Explosive(string item)
        {
            bool b;
            if (explosiveCache.TryGetValue(item, out b)) return b;
            try
            {
                ItemClass ic = ItemClass.GetItemClass(item, true);
                b = ic != null && ic.Properties != null && ic.Properties.Classes.ContainsKey("Explosion");
            }
            catch { b = true; }
            explosiveCache[item] = b;
            return b;
        }
        static bool Explosive(ItemClass ic)
        { return ic != null && ic.Properties != null && ic.Properties.Classes.ContainsKey("Explosion"); }
        // a player within 3 m of the target's chest, or within 2.5 m of the line from the muzzle to it
        static bool PlayerInLine(World w, Vector3 fromAbs, EntityAlive t, EntityVehicle own = null)
        {
            Vector3 chest = t.getChestPosition();
            Vector3 d = chest - fromAbs; float L = d.magnitude;
            if (L < 0.1f) return false;
            d /= L;
            List<EntityPlayer> ps = w.Players.list;
            for (int i = 0; i < ps.Count; i++)
            {
                EntityPlayer q = ps[i];
                if (q == null || q.IsDead() || Rides(q, own)) continue; // never the vehicle's own player in the way
                Vector3 qc = q.getChestPosition();
                if ((qc - chest).sqrMagnitude < 9f) return true;        // player on the target
                float tt = Vector3.Dot(qc - fromAbs, d);
                if (tt < 0f || tt > L + 1f) continue;
                if ((fromAbs + d * tt - qc).sqrMagnitude < 6.25f) return true; // 2.5 m beam
            }
            return false;
        }
        // yaw inside the observed stop window (an open side is NaN and never limits)
        static bool YawOk(Rig r, float y) { return !(y > r.stopHi + 1f) && !(y < r.stopLo - 1f); }
        void Held(Rig r, EntityAlive t)
        { AutoHolds++; if (r.heldSince < 0f) r.heldSince = Time.time; HoldNote(t); }
        void HoldNote(EntityAlive t)
        { if (Time.time - holdLogAt > 10f) { holdLogAt = Time.time; Log.Out("[PellavioTurret] auto fire held: a player is in the line of fire to " + t.EntityName); } }
        // closest awake, visible enemy in range, ranked in tiers: clear shot, outside the stop window,
        // players in the way or passed over, beyond the elevation limit
        EntityAlive FindTarget(World w, Rig r, Vector3 from, out int tier)
        {
            scratch.Clear();
            float R = r.c.autoRange;
            w.GetEntitiesInBounds(typeof(EntityEnemy), new Bounds(from, Vector3.one * R * 2f), scratch);
            for (int i = 0; i < 4; i++) { tierBest[i] = null; tierScore[i] = float.MaxValue; }
            if (r.passOver.Count > 0)
            {
                // Pass-over entries past their time are removed first, so they no longer lower a
                // target's tier.
                List<int> exp = new List<int>();
                foreach (KeyValuePair<int, float> kv in r.passOver) if (Time.time > kv.Value) exp.Add(kv.Key);
                foreach (int id in exp) r.passOver.Remove(id);
            }
            // the coax line of fire is checked from its own muzzle
            Vector3 muzAbs = r.c.HasCoax ? CoaxMuzzle(r) + Origin.position : from;
            foreach (Entity e in scratch)
            {
                EntityAlive t = e as EntityAlive;
                if (t == null || t.IsDead() || t.IsSleeping) continue;
                Vector3 d = t.position - from;
                float dsq = d.sqrMagnitude;
                if (dsq > R * R) continue;
                float dist = Mathf.Sqrt(dsq);
                // A score is never below the raw distance. Once a tier-0 target exists, any enemy
                // at least that far away can no longer beat it, so its costly sight ray is
                // skipped.
                if (tierBest[0] != null && dist >= tierScore[0]) continue;
                if (!CanSee(w, r.v, from, t)) continue;
                int tk = 0; float score = dist;
                float yT, eT; AimAt(r, t.getChestPosition() - Origin.position, out yT, out eT);
                if (eT < r.c.EMin(yT) - 1f || eT > r.c.emax + 1f) tk = 3;            // beyond the elevation limit
                else if (r.passOver.ContainsKey(t.entityId)
                      || (PlayerNear(w, t, 4f, r.v) ? PlayerOnPath(w, from, t.getHeadPosition(), 0.9f, r.v)
                                                    : (PlayerInLine(w, from, t, r.v) || (r.c.HasCoax && PlayerInLine(w, muzAbs, t, r.v))))) tk = 2;
                else if (!YawOk(r, yT)) tk = 1;                                      // outside the stop window
                // Adds 4 per second of traverse and elevation travel needed. Example: 30 m away,
                // 45° off at yawSpeed 45 and level: 30 + 4*1 = 34, so a nearer target that needs a
                // long swing can lose to one already in front of the gun.
                score += 4f * (Mathf.Abs(Mathf.DeltaAngle(r.yawNow, yT)) / Mathf.Max(1f, r.c.yawSpeed) + Mathf.Abs(r.elevNow - eT) / Mathf.Max(1f, r.c.pitchSpeed));
                if (score < tierScore[tk]) { tierBest[tk] = t; tierScore[tk] = score; }
            }
            for (int i = 0; i < 4; i++) if (tierBest[i] != null) { tier = i; if (i > 0) AutoPassed++; return tierBest[i]; }
            tier = -1; return null;
        }
        // engine ray cast that passes through the vehicle's own colliders and riders (up to 6 hops)
        static bool Cast(World w, EntityVehicle v, Vector3 fromAbs, Vector3 dir, float range, out WorldRayHitInfo hit)
        {
            hit = null;
            Vector3 org = fromAbs; float rem = range;
            for (int hop = 0; hop < 6 && rem > 0.2f; hop++)
            {
                if (!Voxel.Raycast(w, new Ray(org, dir), rem, MzTurret.LayerMask, MzTurret.HitMask, 0f)) return false;
                WorldRayHitInfo h = Voxel.voxelRayHitInfo;
                if (h == null || !h.bHitValid) return false;
                bool self = h.transform != null && (h.transform == v.transform || h.transform.IsChildOf(v.transform));
                if (!self && !string.IsNullOrEmpty(h.tag) && h.tag.StartsWith("E_"))
                {
                    string bp; Entity host = null; try { host = ItemActionAttack.FindHitEntityNoTagCheck(h, out bp); } catch { }
                    if (host != null && (host.entityId == v.entityId || (host.AttachedToEntity != null && host.AttachedToEntity.entityId == v.entityId))) self = true;
                }
                if (!self) { hit = h.Clone(); return true; }
                float step = Vector3.Distance(org, h.hit.pos) + 0.3f;
                org += dir * step; rem -= step;
            }
            return false;
        }
        /// <summary>
        /// Visible when the ray hits nothing, hits the target's own entity, or stops within 0.6 m
        /// of the chest distance. The cast runs 0.5 m past the chest.
        /// </summary>
        static bool CanSee(World w, EntityVehicle v, Vector3 fromAbs, EntityAlive t)
        {
            Vector3 d = t.getChestPosition() - fromAbs; float L = d.magnitude;
            if (L < 0.1f) return true;
            d /= L;
            WorldRayHitInfo hit;
            if (!Cast(w, v, fromAbs, d, L + 0.5f, out hit)) return true;
            if (!string.IsNullOrEmpty(hit.tag) && hit.tag.StartsWith("E_"))
            {
                string bp; Entity host = null; try { host = ItemActionAttack.FindHitEntityNoTagCheck(hit, out bp); } catch { }
                if (host != null && host.entityId == t.entityId) return true;
            }
            return (hit.hit.pos - fromAbs).magnitude >= L - 0.6f;
        }
        /// <summary>
        /// The index is clamped; an empty ammo list gives an empty string, which AmmoCount treats
        /// as none in stock.
        /// </summary>
        string CurAmmo(Rig r)
        { return r.c.ammo.Length == 0 ? "" : r.c.ammo[Mathf.Clamp(r.ammoIdx, 0, r.c.ammo.Length - 1)]; }
        static string AmmoName(string item)
        {
            if (string.IsNullOrEmpty(item)) return "no ammo set";
            try { ItemClass ic = ItemClass.GetItemClass(item, true); if (ic != null) return ic.GetLocalizedItemName(); } catch { }
            return item;
        }
        // a remote client running a vehicle it does not ride uses only the player's own bag and inventory
        public static bool OwnerBagOnly(EntityPlayerLocal p, EntityVehicle v)
        {
            try
            {
                World w = GameManager.Instance != null ? GameManager.Instance.World : null;
                return w != null && w.IsRemote() && p != null && v != null && p.AttachedToEntity != v && ClientRuns(v, p);
            }
            catch { return false; }
        }
        // round count: vehicle storage, plus the player's bag and inventory when he rides it
        static int AmmoCount(EntityPlayerLocal p, EntityVehicle v, string item)
        {
            // Unknown items, and ones the game maps to type 0 or less, count as zero.
            if (string.IsNullOrEmpty(item)) return 0;
            ItemValue iv = ItemClass.GetItem(item, false);
            if (iv == null || iv.type <= 0) return 0;
            int n = 0;
            bool ownerOnly = OwnerBagOnly(p, v);
            // The player's bag and inventory count when he rides this vehicle, or when
            // OwnerBagOnly holds; in that second case the vehicle's storage is left out.
            if (!ownerOnly) try { if (v.bag != null) n += v.bag.GetItemCount(iv, -1, -1, true); } catch { }
            if (p != null && p.AttachedToEntity == v || ownerOnly)
                try { n += p.bag.GetItemCount(iv, -1, -1, true) + p.inventory.GetItemCount(iv, false, -1, -1, true); } catch { }
            return n;
        }
        /// <summary>
        /// Takes exactly one round. Order: vehicle storage, then the player's bag, then his
        /// inventory, with the same storage rules as AmmoCount. The item is returned for damage
        /// values and the explosion check.
        /// </summary>
        static bool TakeAmmo(EntityPlayerLocal p, EntityVehicle v, string item, out ItemValue iv)
        {
            iv = null;
            if (string.IsNullOrEmpty(item)) return false;
            ItemValue it = ItemClass.GetItem(item, false);
            if (it == null || it.type <= 0) return false;
            bool ownerOnly = OwnerBagOnly(p, v);
            // Marking the bag modified after taking a round from the vehicle's storage is wrapped
            // on its own, so a failure there still counts the shot.
            if (!ownerOnly) try { if (v.bag != null && v.bag.GetItemCount(it, -1, -1, true) > 0) { v.bag.DecItem(it, 1, false); try { v.SetBagModified(); } catch { } iv = it; return true; } } catch { }
            if (p == null || (!ownerOnly && (p.AttachedToEntity == null || p.AttachedToEntity.entityId != v.entityId))) return false;
            try
            {
                if (p.bag.GetItemCount(it, -1, -1, true) > 0) { p.bag.DecItem(it, 1, false); iv = it; return true; }
                if (p.inventory.GetItemCount(it, false, -1, -1, true) > 0) { p.inventory.DecItem(it, 1, false); iv = it; return true; }
            }
            catch { }
            return false;
        }
        bool Tough(EntityAlive t, MzTurretCfg c)
        {
            try
            {
                // Tough by health threshold or by class-name words; any exception counts as not
                // tough.
                if (t.GetMaxHealth() >= c.autoTough) return true;
                string n = t.EntityClass != null ? t.EntityClass.entityClassName : "";
                return n.IndexOf("Radiated", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Demolition", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Armor", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Soldier", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Behemoth", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }
        /// <summary>
        /// Counts living enemies within groupR of the target, the target itself included. With
        /// groupN 3, the target plus two others make a group.
        /// </summary>
        int GroupAround(World w, EntityAlive t, MzTurretCfg c)
        {
            grp.Clear();
            w.GetEntitiesInBounds(typeof(EntityEnemy), new Bounds(t.position, Vector3.one * c.groupR * 2f), grp);
            int n = 0;
            foreach (Entity e in grp)
            {
                EntityAlive a = e as EntityAlive;
                if (a == null || a.IsDead()) continue;
                if ((a.position - t.position).sqrMagnitude <= c.groupR * c.groupR) n++;
            }
            return n;
        }

        /// <summary>
        /// Gated by the shot interval: 600 rpm gives 0.1 s. The next shot time is set before the
        /// ammo check, and a failed take overrides it to 0.5 s manual or 3 s auto. Without a forced
        /// item, an empty current type switches to the first type in stock. ammoWarned limits
        /// auto's empty-storage note to once until a round is taken.
        /// </summary>
        void TryFire(World w, EntityPlayerLocal p, Rig r, bool manual, string itemOverride = null)
        {
            if (Time.time < r.nextShot) return;
            r.nextShot = Time.time + 60f / r.c.rpm;
            string ammo = itemOverride ?? CurAmmo(r);
            if (itemOverride == null && AmmoCount(p, r.v, ammo) <= 0)
                for (int i = 0; i < r.c.ammo.Length; i++)
                    if (AmmoCount(p, r.v, r.c.ammo[i]) > 0) { ammo = r.c.ammo[i]; r.ammoIdx = i; Note("Ammo: " + AmmoName(ammo)); break; }
            ItemValue iv;
            if (!TakeAmmo(p, r.v, ammo, out iv))
            {
                r.nextShot = Time.time + (manual ? 0.5f : 3f);
                if (manual || !ammoWarned) { Note("Turret: no " + AmmoName(ammo) + " in the vehicle storage" + (manual ? " or your bag" : "")); ammoWarned = true; }
                return;
            }
            ammoWarned = false;
            if (!manual) { AutoShots++; r.heldSince = -1f; }

            Vector3 straight = r.muzzle.forward;
            Vector3 dir = ShotDir(w, r, r.muzzle.position, straight);
            // dispersion, except for the precise single shots
            if (r.c.spread > 0f && !r.precise)
                dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-r.c.spread, r.c.spread), r.muzzle.up)
                    * Quaternion.AngleAxis(UnityEngine.Random.Range(-r.c.spread, r.c.spread), r.muzzle.right) * dir;
            Vector3 fromAbs = r.muzzle.position + Origin.position;
            Vector3 endAbs = fromAbs + dir * r.c.range;
            try
            {
                WorldRayHitInfo hit;
                if (Cast(w, r.v, fromAbs, dir, r.c.range, out hit))
                {
                    endAbs = hit.hit.pos;
                    ItemClass ic = iv.ItemClass;
                    // Item properties MzTurretEntityDamage and MzTurretBlockDamage override the
                    // gun's configured damage for that round.
                    float de = Prop(ic, "MzTurretEntityDamage", r.c.dmg), db = Prop(ic, "MzTurretBlockDamage", r.c.blockDmg);
                    ItemActionAttack.AttackHitInfo ai = new ItemActionAttack.AttackHitInfo { WeaponTypeTag = ItemActionAttack.RangedTag };
                    ItemActionAttack.Hit(hit, p.entityId, EnumDamageTypes.Piercing, db, de, 1f, 1f, 0f, 0f, "bullet", new DamageMultiplier(new DynamicProperties()), null, ai, 1,
                        0, 0f, null, null, ItemActionAttack.EnumAttackMode.RealNoHarvesting, null, -1, iv, false, false, true, null);
                    if (ic != null && ic.Properties != null && ic.Properties.Classes.ContainsKey("Explosion"))
                    {
                        ExplosionData ed = new ExplosionData(ic.Properties, ic.Effects);
                        // The blast is placed 0.15 m back along the ray so it starts in front of
                        // the struck surface and not inside it.
                        Vector3 bp = endAbs - dir * 0.15f;
                        GameManager.Instance.ExplosionServer(bp, World.worldToBlockPos(bp), Quaternion.identity, ed, p.entityId, 0f, false, iv);
                    }
                }
                else
                {
                    Vector3 ia; ItemClass ic = iv.ItemClass;
                    // With no hit inside loaded chunks, an explosive round looks for its landing
                    // point on the terrain height map and only shows the blast there.
                    if (Explosive(ic) && FarImpact(w, fromAbs, dir, r.c.range, out ia))
                    { endAbs = ia; FarBlast(ic, ia); }
                }
            }
            catch (Exception ex) { Log.Warning("[PellavioTurret] shot: " + ex.Message); }
            Fx(r, fromAbs - Origin.position, endAbs - Origin.position);
            Eject(r);
            Feed(r, ammo);
            // The ammo index is -1 when the round is not in the gun's ammo list, as an auto AP or
            // HE item can be; receivers then skip the far blast and belt feed.
            MzTurretNet.SendShot(Key(r), endAbs, Array.IndexOf(r.c.ammo, ammo));
            r.lastFire = Time.time;
        }
        // first coax ammo type in stock
        string CoaxAmmo(EntityPlayerLocal p, Rig r)
        {
            foreach (string a in r.c.coaxAmmo)
                if (AmmoCount(p, r.v, a) > 0) return a;
            return null;
        }
        /// <summary>
        /// The coax node is looked up once by exact name, inactive children included. Without it,
        /// the configured offset in the pitch frame is used.
        /// </summary>
        Vector3 CoaxMuzzle(Rig r)
        {
            if (!r.coaxTried)
            {
                r.coaxTried = true;
                if (!string.IsNullOrEmpty(r.c.coaxNode) && r.M != null)
                    foreach (Transform t in r.M.GetComponentsInChildren<Transform>(true))
                        if (t.name == r.c.coaxNode) { r.coaxT = t; break; }
            }
            return r.coaxT != null ? r.coaxT.position : r.pitch.TransformPoint(r.c.coaxPos);
        }
        // refresh the convergence point along the barrel (once per frame; a fresh auto point is kept)
        Vector3 ConvPoint(World w, Rig r)
        {
            // Computed once per frame. For 0.3 s after auto sets a point, that point is kept so
            // the mouse ray does not overwrite it.
            if (r.convFrame == Time.frameCount || Time.time - r.convAutoAt < 0.3f) { r.convFrame = Time.frameCount; return r.convAbs - Origin.position; }
            Transform cam = r.cam != null ? r.cam : r.pitch;
            Vector3 dir = r.pitch.forward; // follows the mouse aim or auto's target at once
            Vector3 fromAbs = cam.position + Origin.position;
            float dist = r.c.range;
            // Casts from the sight camera (else the pitch node) along the barrel. The point is the
            // first real hit, at least 3 m out, else full range.
            try { WorldRayHitInfo hit; if (Cast(w, r.v, fromAbs, dir, r.c.range, out hit)) dist = Mathf.Max(3f, (hit.hit.pos - fromAbs).magnitude); } catch { }
            r.convAbs = fromAbs + dir * dist;
            r.convAt = Time.time;
            r.convFrame = Time.frameCount;
            return r.convAbs - Origin.position;
        }
        Vector3 ShotDir(World w, Rig r, Vector3 muzzle, Vector3 straight)
        {
            // With convergence both main gun and coax aim at the shared point from their own
            // muzzles, so two offset barrels meet where the sight points.
            if (!r.c.converge) return straight;
            // converging guns shoot from the muzzle at the convergence point
            Vector3 d = ConvPoint(w, r) - muzzle;
            return d.sqrMagnitude > 0.01f ? d.normalized : straight;
        }
        // coax MG on the main gun: own cadence, own loadout, rays from its own muzzle
        bool TryCoax(World w, EntityPlayerLocal p, Rig r, bool manual)
        {
            // Returns true while waiting for cadence with coax ammo in stock, so auto treats a coax
            // burst as in progress and does not fall back to the main gun. False only when no coax
            // round could be taken.
            if (Time.time < r.nextCoax) return CoaxAmmo(p, r) != null;
            string ammo = CoaxAmmo(p, r);
            ItemValue iv;
            if (ammo == null || !TakeAmmo(p, r.v, ammo, out iv))
            {
                r.nextCoax = Time.time + (manual ? 0.5f : 3f);
                if (manual) Note("Coax MG: no 7.62 ammo in the vehicle storage or your bag");
                return false;
            }
            r.nextCoax = Time.time + 60f / r.c.coaxRpm;
            r.coaxN++;
            if (!manual) { AutoShots++; r.heldSince = -1f; }
            Vector3 dir = ShotDir(w, r, CoaxMuzzle(r), r.pitch.TransformDirection(r.c.coaxDir).normalized);
            if (r.c.coaxSpread > 0f)
                dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-r.c.coaxSpread, r.c.coaxSpread), r.pitch.up)
                    * Quaternion.AngleAxis(UnityEngine.Random.Range(-r.c.coaxSpread, r.c.coaxSpread), r.pitch.right) * dir;
            Vector3 fromAbs = CoaxMuzzle(r) + Origin.position;
            Vector3 endAbs = fromAbs + dir * r.c.coaxRange;
            try
            {
                WorldRayHitInfo hit;
                if (Cast(w, r.v, fromAbs, dir, r.c.coaxRange, out hit))
                {
                    endAbs = hit.hit.pos;
                    ItemClass ic = iv.ItemClass;
                    float de = r.c.coaxDmg, db = r.c.coaxBlockDmg;
                    // Damage precedence: configured values, then any positive passive-effect value
                    // of the round, then the item's properties.
                    try // passive effects of the round override the configured damage, item properties override both
                    {
                        float ped = EffectManager.GetValue(PassiveEffects.EntityDamage, iv, 0f, null, null, CoaxTags);
                        float pdb = EffectManager.GetValue(PassiveEffects.BlockDamage, iv, 0f, null, null, CoaxTags);
                        if (ped > 0f) de = ped;
                        if (pdb > 0f) db = pdb;
                    }
                    catch { }
                    de = Prop(ic, "MzTurretEntityDamage", de); db = Prop(ic, "MzTurretBlockDamage", db);
                    ItemActionAttack.AttackHitInfo ai = new ItemActionAttack.AttackHitInfo { WeaponTypeTag = ItemActionAttack.RangedTag };
                    ItemActionAttack.Hit(hit, p.entityId, EnumDamageTypes.Piercing, db, de, 1f, 1f, 0f, 0f, "bullet", new DamageMultiplier(new DynamicProperties()), null, ai, 1,
                        0, 0f, null, null, ItemActionAttack.EnumAttackMode.RealNoHarvesting, null, -1, iv, false, false, true, null);
                }
            }
            catch (Exception ex) { Log.Warning("[PellavioTurret] coax: " + ex.Message); }
            // Every coaxTracer-th round draws a tracer; with 4 that is rounds 4, 8, 12 and so on.
            // 0 means no tracer.
            bool coaxTrace = r.c.coaxTracer > 0 && r.coaxN % r.c.coaxTracer == 0;
            CoaxFx(r, fromAbs - Origin.position, endAbs - Origin.position, coaxTrace);
            MzTurretNet.SendCoax(Key(r), endAbs, coaxTrace);
            return true;
        }
        void CoaxFx(Rig r, Vector3 from, Vector3 to, bool tracer)
        {
            if (tracer)
            {
                MzTracer ln = new GameObject("MzTracer").AddComponent<MzTracer>();
                ln.from = from; ln.to = to; ln.mat = LineMat();
                ln.width = 0.035f;
            }
            GameObject fl = new GameObject("MzCoaxFlash");
            fl.transform.position = from;
            Light lar = fl.AddComponent<Light>();
            lar.type = LightType.Point; lar.color = new Color(1f, 0.72f, 0.38f); lar.range = 5f; lar.intensity = 3.5f;
            lar.shadows = LightShadows.None;
            UnityEngine.Object.Destroy(fl, 0.035f);
            // audio: every round gets its own one-shot (3D) from the same source, so fast cadence never cuts itself short
            if (r.coaxSrc == null)
            {
                r.coaxSrc = r.pitch.gameObject.AddComponent<AudioSource>();
                r.coaxSrc.spatialBlend = 1f; r.coaxSrc.minDistance = 4f; r.coaxSrc.maxDistance = 260f;
                r.coaxSrc.rolloffMode = AudioRolloffMode.Logarithmic; r.coaxSrc.dopplerLevel = 0f; r.coaxSrc.playOnAwake = false;
            }
            float vol = 1f;
            try { vol = GamePrefs.GetFloat(EnumGamePrefs.OptionsSoundVolumeLevel); } catch { }
            AudioClip ck = Clip(r.c, r.c.coaxSnd), tl = Clip(r.c, r.c.coaxSndTail);
            if (ck != null) { r.coaxSrc.pitch = UnityEngine.Random.Range(0.96f, 1.04f); r.coaxSrc.PlayOneShot(ck, vol); }
            // The tail plays on every third coax round at half volume.
            if (tl != null && r.coaxN % 3 == 0) r.coaxSrc.PlayOneShot(tl, vol * 0.5f);
            Eject(r, true);
            FeedCoax(r);
        }
        /// <summary>
        /// Despite its name, vehId carries a gun key from Key(), which Decode splits back into
        /// vehicle and gun.
        /// </summary>
        public static void RemoteCoax(World w, int vehId, Vector3 endAbs, bool tracer)
        {
            if (Inst == null || w == null) return;
            EntityVehicle v; MzTurretCfg c;
            if (!Decode(w, vehId, out v, out c) || !c.HasCoax) return;
            Rig r = Inst.RigFor(v, c);
            if (r == null) return;
            r.coaxN++;
            // The coax muzzle is already a scene position, so only the end point needs the origin
            // offset removed.
            Inst.CoaxFx(r, Inst.CoaxMuzzle(r), endAbs - Origin.position, tracer);
        }

        // sound of a case hitting something
        public void Clink(MzTurretCfg c, Vector3 at, float strength)
        {
            if (c.sndCase.Length == 0) return;
            AudioClip cl = Clip(c, c.sndCase[UnityEngine.Random.Range(0, c.sndCase.Length)]);
            if (cl == null) return;
            float vol = 1f;
            try { vol = GamePrefs.GetFloat(EnumGamePrefs.OptionsSoundVolumeLevel); } catch { }
            GameObject go = new GameObject("MzCaseClink");
            go.transform.position = at;
            AudioSource s = go.AddComponent<AudioSource>();
            s.spatialBlend = 1f; s.minDistance = 2f; s.maxDistance = 40f;
            s.rolloffMode = AudioRolloffMode.Logarithmic; s.dopplerLevel = 0f;
            s.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
            s.PlayOneShot(cl, vol * Mathf.Clamp01(strength) * 0.8f);
            // The temporary source is destroyed once the clip has played at its shifted pitch,
            // plus 0.1 s.
            UnityEngine.Object.Destroy(go, cl.length / s.pitch + 0.1f);
        }

        // spent case off the eject node (main gun) or the configured eject point, with the vehicle's velocity and a random spin
        void Eject(Rig r, bool coax = false)
        {
            if (coax && !r.c.coaxEject) return; // coax without case ejection
            string cm = coax && !string.IsNullOrEmpty(r.c.coaxCaseMesh) ? r.c.coaxCaseMesh : r.c.caseMesh;
            if (string.IsNullOrEmpty(cm) || r.pitch == null) return;
            GameObject prefab;
            string ck = r.c.modName + "|" + cm;
            if (!casePrefabs.TryGetValue(ck, out prefab))
            {
                try { prefab = DataLoader.LoadAsset<GameObject>(AssetRef(r.c.modName, cm)); }
                catch (Exception ex) { Log.Warning("[PellavioTurret] case mesh: " + ex.Message); }
                if (prefab == null) Log.Warning("[PellavioTurret] case mesh not found: " + cm);
                casePrefabs[ck] = prefab;
            }
            if (prefab == null) return;
            try
            {
                // FIFO cap: on the cap, the oldest case is taken before anything new spawns
                while (live.Count >= 40) { MzCase old = live.Dequeue(); if (old != null) UnityEngine.Object.Destroy(old.gameObject); }
                // Coax cases never use the eject node; they always come from the coax eject
                // offset.
                Transform en = !coax && !string.IsNullOrEmpty(r.c.ejectNode) ? Find(r.M, r.c.ejectNode) : null;
                Vector3 pos = en != null ? en.position : r.pitch.TransformPoint(coax ? r.c.coaxEjectPos : r.c.ejectPos);
                Vector3 fwd = (en != null ? en.forward : r.pitch.TransformDirection(coax ? r.c.coaxEjectDir : r.c.ejectDir)).normalized; // the node aims the ejection
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos,
                    r.pitch.rotation * Quaternion.Euler(UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.Range(-8f, 8f), 0f));
                foreach (Collider col in go.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(col);
                MzCase mc = go.AddComponent<MzCase>();
                Vector3 vv = Vector3.zero;
                try { Rigidbody rb = r.v.GetComponent<Rigidbody>() ?? r.v.GetComponentInChildren<Rigidbody>(); if (rb != null) vv = rb.velocity; } catch { }
                // The vehicle's rigidbody velocity is added, so cases leave a moving vehicle with
                // its speed, plus ejectSpeed scaled 0.85 to 1.15 and up to 0.4 m/s of random
                // scatter.
                mc.vel = vv + fwd * r.c.ejectSpeed * UnityEngine.Random.Range(0.85f, 1.15f) + UnityEngine.Random.insideUnitSphere * 0.4f;
                mc.spin = new Vector3(UnityEngine.Random.Range(-900f, 900f), UnityEngine.Random.Range(-200f, 200f), UnityEngine.Random.Range(-600f, 600f));
                mc.vehicle = r.v != null ? r.v.transform : null;
                mc.owner = this;
                mc.cfg = r.c;
                live.Enqueue(mc);
            }
            catch (Exception ex) { Log.Warning("[PellavioTurret] eject: " + ex.Message); }
        }

        /// <summary>
        /// Takes up to n rounds one at a time and stops at the first failure. True when at least
        /// one was taken.
        /// </summary>
        public static bool AirTake(EntityPlayerLocal p, EntityVehicle v, string item, int n)
        {
            ItemValue iv; int done = 0;
            for (int i = 0; i < n; i++) { if (!TakeAmmo(p, v, item, out iv)) break; done++; }
            return done > 0;
        }
        public static int AirCount(EntityPlayerLocal p, EntityVehicle v, string item) { return AmmoCount(p, v, item); }

        // one coax-style ray from an aircraft gun: engine cast, the vehicle's own colliders passed through, damage + blast on a real object
        public static bool AirHit(World w, EntityVehicle v, EntityPlayerLocal p, Vector3 fromAbs, Vector3 dir, float range, string item, float mult, float defEnt, float defBlock)
        {
            try
            {
                WorldRayHitInfo hit;
                if (!MzTurret.Cast(w, v, fromAbs, dir, range, out hit)) return false;
                ItemValue iv = ItemClass.GetItem(item, false);
                ItemClass ic = iv != null ? iv.ItemClass : null;
                float de = MzTurret.Prop(ic, "MzTurretEntityDamage", defEnt) * mult, db = MzTurret.Prop(ic, "MzTurretBlockDamage", defBlock) * mult;
                ItemActionAttack.AttackHitInfo ai = new ItemActionAttack.AttackHitInfo { WeaponTypeTag = ItemActionAttack.RangedTag };
                ItemActionAttack.Hit(hit, p != null ? p.entityId : -1, EnumDamageTypes.Piercing, db, de, 1f, 1f, 0f, 0f, "bullet", new DamageMultiplier(new DynamicProperties()), null, ai, 1,
                    0, 0f, null, null, ItemActionAttack.EnumAttackMode.RealNoHarvesting, null, -1, iv, false, false, true, null);
                if (ic != null && ic.Properties != null && ic.Properties.Classes.ContainsKey("Explosion"))
                {
                    ExplosionData ed = new ExplosionData(ic.Properties, ic.Effects);
                    Vector3 bp = hit.hit.pos - dir * 0.15f;
                    GameManager.Instance.ExplosionServer(bp, World.worldToBlockPos(bp), Quaternion.identity, ed, p != null ? p.entityId : -1, 0f, false, iv);
                }
                return true;
            }
            catch (Exception ex) { Log.Warning("[PellavioAir] gun hit: " + ex.Message); return false; }
        }

        /// <summary>
        /// Parses the named item property as a float; a missing property or a parse failure gives
        /// def.
        /// </summary>
        static float Prop(ItemClass ic, string k, float def)
        {
            try { if (ic != null && ic.Properties != null && ic.Properties.Values.ContainsKey(k)) return StringParsers.ParseFloat(ic.Properties.Values[k], 0, -1, NumberStyles.Any); } catch { }
            return def;
        }

        // turntable/elevation whine: parented to the yaw, so it rotates with the traverse and sits at the gun
        void Motor(Rig r, float dt)
        {
            if (string.IsNullOrEmpty(r.c.sndMotor)) return;
            // Target level 0.35 + 0.65 times the drive fraction, or silence below 2 percent.
            // Example: moveFor 0.5 gives 0.675 and pitch 0.85 + 0.27*0.675 ≈ 1.03. The level rises
            // by 1 in 0.08 s and falls by 1 in 0.15 s.
            float want = r.moveFor > 0.02f ? Mathf.Clamp01(0.35f + 0.65f * r.moveFor) : 0f;
            float prev = r.motorLvl;
            r.motorLvl = Mathf.MoveTowards(r.motorLvl, want, dt / (want > r.motorLvl ? 0.08f : 0.15f));
            if (r.motor == null)
            {
                if (r.motorLvl <= 0f) return;
                AudioClip cl = Clip(r.c, r.c.sndMotor);
                if (cl == null) { r.c.sndMotor = ""; return; } // missing file: warn once, then stay quiet
                r.motor = r.yaw.gameObject.AddComponent<AudioSource>();
                r.motor.clip = cl; r.motor.loop = true;
                r.motor.spatialBlend = 1f; r.motor.minDistance = 3f; r.motor.maxDistance = 45f;
                r.motor.rolloffMode = AudioRolloffMode.Logarithmic; r.motor.dopplerLevel = 0f;
                r.motor.playOnAwake = false; r.motor.volume = 0f;
            }
            float vol = 1f;
            try { vol = GamePrefs.GetFloat(EnumGamePrefs.OptionsSoundVolumeLevel); } catch { }
            if (r.motorLvl > 0f)
            {
                // Each start begins at a random point in the loop, so repeated starts do not sound
                // alike.
                if (!r.motor.isPlaying) { r.motor.time = UnityEngine.Random.Range(0f, r.motor.clip.length * 0.9f); r.motor.Play(); r.moveStart = Time.time; }
                r.motor.volume = vol * r.c.motorVol * r.motorLvl;
                r.motor.pitch = 0.85f + 0.27f * r.motorLvl;
            }
            else if (r.motor.isPlaying)
            {
                r.motor.Stop();
                if (prev > 0f && Time.time - r.moveStart > 0.25f)       // short scan pauses never fire the stop sound
                {
                    AudioClip st = Clip(r.c, r.c.sndMotorStop);
                    if (st != null) r.motor.PlayOneShot(st, vol * r.c.motorVol * 0.9f);
                }
            }
        }

        /// <summary>
        /// Sends at most every 0.1 s, and only on a change above 0.3°, with a 1 s refresh while
        /// still. The 999 initial values force the first send.
        /// </summary>
        void SendAim(Rig r)
        {
            if (!MzTurretNet.Online()) return;
            bool changed = Mathf.Abs(Mathf.DeltaAngle(r.sentYaw, r.wantYaw)) > 0.3f || Mathf.Abs(r.sentElev - r.wantElev) > 0.3f;
            float since = Time.time - r.sentAt;
            if (since < 0.1f || (!changed && since < 1f)) return;
            r.sentAt = Time.time; r.sentYaw = r.wantYaw; r.sentElev = r.wantElev;
            MzTurretNet.SendAim(Key(r), r.wantYaw, r.wantElev);
        }
        // aim from another client: mirror it, unless it is the gun I man
        public static void RemoteAim(World w, int vehId, float yaw, float elev)
        {
            if (Inst == null || w == null) return;
            EntityVehicle v; MzTurretCfg c;
            if (!Decode(w, vehId, out v, out c)) return;
            Rig r = Inst.RigFor(v, c);
            if (r == null || Inst.mine == r) return;
            r.wantYaw = yaw; r.wantElev = elev;
        }
        /// <summary>
        /// Replays a shot from another machine: spin timing, tracer from the muzzle, case and belt
        /// feed. No damage is dealt here.
        /// </summary>
        public static void RemoteShot(World w, int vehId, Vector3 endAbs, int ammoIdx = -1)
        {
            if (Inst == null || w == null) return;
            EntityVehicle v; MzTurretCfg c;
            if (!Decode(w, vehId, out v, out c)) return;
            Rig r = Inst.RigFor(v, c);
            if (r == null) return;
            r.lastFire = Time.time; // remote clients spin the barrel from this
            Inst.Fx(r, r.muzzle.position, endAbs - Origin.position);
            Inst.Eject(r);
            // no chunk loaded where the round went: show the blast effect there
            try
            {
                // The blast effect is drawn only where this machine has no chunk loaded.
                if (ammoIdx >= 0 && ammoIdx < c.ammo.Length && w.GetChunkFromWorldPos(World.worldToBlockPos(endAbs)) == null)
                {
                    ItemClass ic = ItemClass.GetItemClass(c.ammo[ammoIdx], true);
                    if (Explosive(ic)) FarBlast(ic, endAbs);
                }
            }
            catch (Exception ex) { Log.Warning("[PellavioTurret] far blast: " + ex.Message); }
            if (ammoIdx >= 0 && ammoIdx < c.ammo.Length) Inst.Feed(r, c.ammo[ammoIdx]);
        }

        // no chunk out there: march the ray over the terrain height map and bisect the crossing
        static bool FarImpact(World w, Vector3 fromAbs, Vector3 dir, float range, out Vector3 at)
        {
            at = fromAbs;
            float above = 0f;
            for (float s = 2f; s <= range; s += 2f)
            {
                Vector3 q = fromAbs + dir * s;
                if (w.GetChunkFromWorldPos(World.worldToBlockPos(q)) != null) { above = s; continue; }
                float ground = w.GetHeightAt(q.x, q.z);
                if (ground <= 0f || q.y > ground) { above = s; continue; }
                float lo = above, hi = s;
                for (int i = 0; i < 8; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    Vector3 m = fromAbs + dir * mid;
                    if (m.y > w.GetHeightAt(m.x, m.z)) lo = mid; else hi = mid;
                }
                at = fromAbs + dir * hi;
                at.y = w.GetHeightAt(at.x, at.z);
                return true;
            }
            return false;
        }
        // blast effect only (no damage), for impacts beyond the loaded chunks
        static void FarBlast(ItemClass ic, Vector3 atAbs)
        {
            // A dedicated server draws no effects.
            if (GameManager.IsDedicatedServer) return;
            try
            {
                int idx = new ExplosionData(ic.Properties, ic.Effects).ParticleIndex;
                // Only particle indices that exist in the game's explosion prefab table are drawn;
                // the copy is destroyed after 20 s.
                if (idx <= 0 || idx >= WorldStaticData.prefabExplosions.Length || WorldStaticData.prefabExplosions[idx] == null) return;
                UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(WorldStaticData.prefabExplosions[idx].gameObject, atAbs - Origin.position, Quaternion.identity), 20f);
            }
            catch (Exception ex) { Log.Warning("[PellavioTurret] far blast: " + ex.Message); }
        }
        static Material LineMat()
        {
            // Shared by all tracers. The first shader found in the list is used, and the material
            // stays null if none is found.
            if (lineMat != null) return lineMat;
            foreach (string sh in new string[] { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Sprites/Default", "Hidden/Internal-Colored" })
            {
                Shader s = Shader.Find(sh);
                if (s != null) { lineMat = new Material(s); break; }
            }
            if (lineMat != null)
            {
                lineMat.color = new Color(1f, 0.55f, 0.15f, 1f);
                if (lineMat.HasProperty("_TintColor")) lineMat.SetColor("_TintColor", new Color(1f, 0.5f, 0.12f, 1f));
            }
            return lineMat;
        }
        // recoil, tracer, muzzle flash and report of one main gun round
        void Fx(Rig r, Vector3 from, Vector3 to)
        {
            // Recoil starts at 0.06 m; Update springs it back.
            r.kick = 0.06f;
            MzTracer tr = new GameObject("MzTracer").AddComponent<MzTracer>();
            tr.from = from; tr.to = to; tr.mat = LineMat();
            GameObject fl = new GameObject("MzMuzzleFlash");
            fl.transform.position = from;
            Light lt = fl.AddComponent<Light>();
            lt.type = LightType.Point; lt.color = new Color(1f, 0.7f, 0.35f); lt.range = 9f; lt.intensity = 6f;
            lt.shadows = LightShadows.None;
            UnityEngine.Object.Destroy(fl, 0.05f);
            PlayShot(r);
        }
        // wav from the gun's mod folder, cached (a missing file is cached as null)
        AudioClip Clip(MzTurretCfg c, string rel)
        {
            if (string.IsNullOrEmpty(rel)) return null;
            string path = Path.Combine(c.modPath, rel);
            AudioClip cl;
            if (clips.TryGetValue(path, out cl)) return cl;
            cl = null;
            try
            {
                if (File.Exists(path)) cl = Wav.Load(path);
                else Log.Warning("[PellavioTurret] sound not found: " + rel);
            }
            catch (Exception ex) { Log.Warning("[PellavioTurret] sound " + rel + ": " + ex.Message); }
            clips[path] = cl;
            return cl;
        }
        // near report and tail fade out with distance, the far report fades in
        void PlayShot(Rig r)
        {
            if (r.src == null)
            {
                r.src = r.yaw.gameObject.AddComponent<AudioSource>();
                r.src.spatialBlend = 1f; r.src.minDistance = 6f; r.src.maxDistance = 220f;
                r.src.rolloffMode = AudioRolloffMode.Logarithmic; r.src.dopplerLevel = 0f; r.src.playOnAwake = false;
                r.srcFar = r.yaw.gameObject.AddComponent<AudioSource>();
                r.srcFar.spatialBlend = 1f; r.srcFar.minDistance = 60f; r.srcFar.maxDistance = 900f;
                r.srcFar.rolloffMode = AudioRolloffMode.Linear; r.srcFar.dopplerLevel = 0f; r.srcFar.playOnAwake = false;
            }
            float vol = 1f;
            try { vol = GamePrefs.GetFloat(EnumGamePrefs.OptionsSoundVolumeLevel); } catch { }
            Transform ear = ply != null && ply.playerCamera != null ? ply.playerCamera.transform
                          : UnityEngine.Camera.main != null ? UnityEngine.Camera.main.transform : null;
            float dist = ear != null ? Vector3.Distance(ear.position, r.yaw.position) : 0f;
            // Near report at full volume up to 40 m, fading to nothing at 200 m. The far report
            // fades in from 25 m to full at 105 m. At 100 m: near 0.625, far 0.9375.
            float near = Mathf.Clamp01(1f - (dist - 40f) / 160f);
            float far = Mathf.Clamp01((dist - 25f) / 80f);
            AudioClip shot = Clip(r.c, r.c.snd), tail = Clip(r.c, r.c.sndTail), boom = Clip(r.c, r.c.sndFar);
            if (shot != null && near > 0f) r.src.PlayOneShot(shot, vol * near);
            if (tail != null && near > 0f) r.src.PlayOneShot(tail, vol * near * 0.55f);
            if (boom != null && far > 0f) r.srcFar.PlayOneShot(boom, vol * far);
        }

        // gunner camera: turret sight, behind the turret, pilot seat or bird's eye
        void LateUpdate()
        {
            if (mine == null || ply == null || mine.yaw == null) return;
            Camera cam = ply.playerCamera != null ? ply.playerCamera : UnityEngine.Camera.main;
            if (cam == null) return;
            Transform ct = cam.transform;
            Transform M = mine.M;
            // The camera follows the wanted aim, not the lagging gun. On auto it follows the real
            // barrel instead, because the wanted aim jumps between targets.
            Quaternion look = (mine.yaw.parent != null ? mine.yaw.parent.rotation : M.rotation) * mine.yaw0 * Quaternion.Euler(-mine.wantElev, mine.wantYaw, 0f);
            if (autoOn.Contains(Key(mine))) look = Quaternion.LookRotation(mine.c.converge ? mine.pitch.forward : mine.muzzle.forward, M.up);
            // A gun with fewer views than the saved mode starts again at the sight view.
            if (camMode >= mine.c.views) camMode = 0;
            if (camMode == 2)
            {
                // The head bone is looked up again only when the player object changes.
                if (headOf != ply) { headOf = ply; headBone = Find(ply.transform, "Head"); }
                if (nearSaved < 0f) { nearSaved = cam.nearClipPlane; cam.nearClipPlane = 0.05f; }
                HideHeadT(ply);
                Vector3 eye = headBone != null ? headBone.position + M.up * 0.07f : mine.yaw.position;
                ct.rotation = look;
                ct.position = eye + look * Vector3.forward * 0.16f;
                return;
            }
            if (hidR.Count > 0) ShowHeadT();
            if (camMode == 3)
            {
                if (nearSaved >= 0f) { cam.nearClipPlane = nearSaved; nearSaved = -1f; }
                Vector3 flat = look * Vector3.forward;
                flat.y = 0f;
                flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : M.forward;
                Vector3 centre = mine.v.transform.position + Vector3.up * 3f;
                // Looks down 50° from behind the aim direction, at the point 4 m ahead of a spot 3
                // m above the vehicle.
                Vector3 slant = Quaternion.AngleAxis(50f, Vector3.Cross(Vector3.up, flat)) * flat;
                ct.position = centre - slant * birdNow;
                ct.rotation = Quaternion.LookRotation(centre + flat * 4f - ct.position, Vector3.up);
                return;
            }
            // The sight view needs a camera node; without one it falls through to the view behind
            // the turret.
            if (camMode == 0 && mine.cam != null)
            {
                if (nearSaved < 0f) { nearSaved = cam.nearClipPlane; cam.nearClipPlane = 0.05f; }
                ct.position = mine.cam.position + look * new Vector3(0f, 0.04f, 0.12f);
                ct.rotation = look;
                return;
            }
            if (nearSaved >= 0f) { cam.nearClipPlane = nearSaved; nearSaved = -1f; }
            // Behind view: 5.5 m back along the aim from a point 1.6 m above the yaw pivot, with
            // the normal clip plane.
            Vector3 pivot = mine.yaw.position + M.up * 1.6f;
            ct.rotation = look;
            ct.position = pivot - look * Vector3.forward * 5.5f;
        }

        // round types, audio cache, tuning
        static readonly Dictionary<string, GameObject> beltPrefabs = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, bool> explosiveCache = new Dictionary<string, bool>();
        /// <summary>
        /// Tag set passed when reading the coax round's passive damage effects.
        /// </summary>
        static readonly FastTags<TagGroup.Global> CoaxTags = FastTags<TagGroup.Global>.Parse("perkMachineGunner");
        void Note(string s) { note = s; noteUntil = Time.time + 2.5f; }

        // ---- HUD: reticle, aim mark, a compact readout ----
        void OnGUI()
        {
            // Draws only on Repaint events; the style and textures are made on the first such
            // call.
            if (Event.current.type != EventType.Repaint) return;
            if (st == null)
            {
                bg = new Texture2D(1, 1); bg.SetPixel(0, 0, new Color(0.05f, 0.06f, 0.07f, 0.62f)); bg.Apply();
                px = new Texture2D(1, 1); px.SetPixel(0, 0, Color.white); px.Apply();
                st = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter,
                    normal = { background = bg, textColor = new Color(0.92f, 0.93f, 0.95f, 1f) }, padding = new RectOffset(12, 12, 5, 5) };
            }
            if (Time.time < noteUntil)
            {
                Vector2 sz = st.CalcSize(new GUIContent(note));
                GUI.Label(new Rect((Screen.width - sz.x) * 0.5f, Screen.height * 0.3f, sz.x, sz.y), note, st);
            }
            if (mine == null || ply == null) return;
            Camera cam = ply.playerCamera != null ? ply.playerCamera : UnityEngine.Camera.main;
            if (cam == null) return;
            float cx = Screen.width * 0.5f, cy = Screen.height * 0.5f;
            // Reticle is orange while the manned gun is on auto and green on manual.
            GUI.color = autoOn.Contains(Key(mine)) ? new Color(1f, 0.45f, 0.2f, 0.95f) : new Color(0.55f, 1f, 0.55f, 0.95f);
            if (camMode != 3) // bird's eye: reticle off
            {
                GUI.DrawTexture(new Rect(cx - 22f, cy - 1f, 16f, 2f), px);
                GUI.DrawTexture(new Rect(cx + 6f, cy - 1f, 16f, 2f), px);
                GUI.DrawTexture(new Rect(cx - 1f, cy - 22f, 2f, 16f), px);
                GUI.DrawTexture(new Rect(cx - 1f, cy + 6f, 2f, 16f), px);
            }
            // aim mark: the fresh convergence point, else 150 m down the barrel
            Vector3 mWorld = mine.c.converge && Time.time - mine.convAt < 0.3f ? mine.convAbs - Origin.position : mine.muzzle.position + mine.muzzle.forward * 150f;
            Vector3 aim = cam.WorldToScreenPoint(mWorld);
            // Points behind the camera have z of 0 or less and would land mirrored on screen, so
            // no mark is drawn then.
            if (aim.z > 0f)
            {
                float ax = aim.x, ay = Screen.height - aim.y;
                GUI.color = new Color(1f, 1f, 1f, 0.8f);
                GUI.DrawTexture(new Rect(ax - 6f, ay - 6f, 12f, 2f), px);
                GUI.DrawTexture(new Rect(ax - 6f, ay + 4f, 12f, 2f), px);
                GUI.DrawTexture(new Rect(ax - 6f, ay - 6f, 2f, 12f), px);
                GUI.DrawTexture(new Rect(ax + 4f, ay - 6f, 2f, 12f), px);
            }
            GUI.color = Color.white;
            string line = HudStatus + "   EL " + mine.elevNow.ToString("F0") + "   AZ " + mine.yawNow.ToString("F0");
            Vector2 sz2 = st.CalcSize(new GUIContent(line));
            GUI.Label(new Rect(cx - sz2.x * 0.5f, cy + 44f, sz2.x, sz2.y), line, st);
        }
        GUIStyle st; Texture2D bg, px;
        static Material lineMat;

        /// <summary>
        /// Restores the camera clip plane and frees the two HUD textures.
        /// </summary>
        void OnDestroy() { LeaveSight(); if (bg != null) UnityEngine.Object.Destroy(bg); if (px != null) UnityEngine.Object.Destroy(px); }

        /// <summary>
        /// Puts back a saved clip plane and clears both sentinels, so the next close view saves
        /// afresh and the next MouseAim re-seeds.
        /// </summary>
        void LeaveSight() { Camera cam = ply != null && ply.playerCamera != null ? ply.playerCamera : UnityEngine.Camera.main; if (cam != null && nearSaved >= 0f) cam.nearClipPlane = nearSaved; nearSaved = -1f; lastYaw3P = float.NaN; }

        /// <summary>
        /// State of one gun on one vehicle, kept in rigs by gun key. It holds node transforms and
        /// rest poses, live and wanted angles, fire timers, auto target tracking, audio sources and
        /// belts.
        /// </summary>
        class Rig
        {
            public EntityVehicle v;
            public MzTurretCfg c;
            public Transform M, yaw, pitch, muzzle, cam;
            public Quaternion yaw0, pitch0;
            public Vector3 pitchPos0;
            public float yawNow, elevNow, wantYaw, wantElev;
            public float nextShot, kick;
            public int ammoIdx;
            public float nextScan, lastSeen;
            public bool ok;
            public float nextCoax;
            public int coaxN;
            public AudioSource coaxSrc;
            public float nextPrecise;
            public bool precise;
            public Vector3 convAbs;
            public Transform coaxT;
            public bool coaxTried;
            public float nextPick;
            public string autoAmmo;
            public AudioSource src, srcFar, motor;
            public float motorLvl, moveFor, moveStart;
            public List<Belt> belts;
            public bool beltsTried;
            public Transform spinT;
            public Quaternion spin0;
            public float spinNow, spinAng;
            public float autoWant;
            public int targetId = -1;
            public float convAt = -99f, convAutoAt = -99f;
            public int convFrame = -1;
            public int pickFor = -1;
            public int pick = 1;
            public float localAt = -99f;
            /// <summary>
            /// Last sent aim and its time; SendAim compares against these.
            /// </summary>
            public float sentAt = -99f, sentYaw = 999f, sentElev = 999f;
            public float lastFire = -99f;
            /// <summary>
            /// Time since the shot has been held for a player in the way or the elevation limit; -1
            /// when not held.
            /// </summary>
            public float heldSince = -1f;
            /// <summary>
            /// Entity id to the time until which FindTarget ranks that enemy in tier 2.
            /// </summary>
            public readonly Dictionary<int, float> passOver = new Dictionary<int, float>();
            /// <summary>
            /// Learned traverse stops for auto; NaN means that side is unknown and does not limit.
            /// </summary>
            public float stopLo = float.NaN, stopHi = float.NaN;
            public float pastSince = -1f;
            public int autoWantFrame = -9;
        }

        /// <summary>
        /// One animated ammunition belt: its definition, the node it hangs under, one transform per
        /// round, cumulative path lengths, travel backlog and phase.
        /// </summary>
        class Belt
        {
            public MzTurretCfg.BeltDef d;
            public Transform node;
            public Transform[] rounds;
            public float[] cum;
            public float len, phase, pending;
            /// <summary>
            /// Starts dirty so the rounds are placed along the path on the first tick.
            /// </summary>
            public bool dirty = true;
        }
    }
}
