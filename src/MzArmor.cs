/*
 * Gives configured vehicle classes a second hit-point pool, stored as a count of lost shield
 * points in the vehicle item's metadata. Harmony hooks on damage, rider share, repair cost and
 * repair route hits into that pool first, zero the riders' share while it holds, and heal the hull
 * before the shield. Shield changes are synced over the network: the server marks vehicles dirty
 * and Update broadcasts them, while a client sends its own changes and the server checks the
 * sender is close before applying and re-broadcasting. On clients, Update watches nearby vehicles
 * for a shield dropping to zero, and OnGUI draws shield and hull bars for the vehicle being
 * ridden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace BriteNor
{
    // Armour shields: some vehicles carry a second hit-point pool. The shield stands in front
    // and soaks hits first. Once it is down, the hull takes the damage. Repair kits mend the
    // hull first, then the shield. Opt-in: nothing is armoured unless a mod has "armor.<entityClass>="
    // entries in its PellavioVehicle.txt. Sound paths are relative to that mod's folder.
    [DefaultExecutionOrder(32070)]
    public class MzArmor : MonoBehaviour
    {
        /// <summary>
        /// Metadata key on the vehicle's itemValue. It holds shield points lost, not points left,
        /// so an item with no entry reads as a full shield.
        /// </summary>
        public const string Key = "mzShieldLost";
        /// <summary>
        /// built makes Build run once per process. patched keeps Boot from installing the hooks a
        /// second time.
        /// </summary>
        static bool built, patched;
        /// <summary>
        /// Set in Awake. Static hooks skip the instance-side calls (Changed, Note) while this is
        /// null.
        /// </summary>
        public static MzArmor Inst;
        /// <summary>
        /// Keyed by entity class name with ordinal comparison, so case matters. Build assigns by
        /// index, so a later mod's entry for the same class replaces an earlier one.
        /// </summary>
        static readonly Dictionary<string, MzArmorCfg> cfgs = new Dictionary<string, MzArmorCfg>(StringComparer.Ordinal);

        /// <summary>
        /// Creates the persistent component and installs four Harmony hooks in one try block, so an
        /// exception leaves every hook after the failing one uninstalled.
        /// </summary>
        public static void Boot()
        {
            // A live component already exists. The patched flag also guards the hooks separately.
            if (Inst != null) return;
            var go = new GameObject("PellavioArmor"); DontDestroyOnLoad(go); go.AddComponent<MzArmor>();
            if (patched) return; patched = true;
            try
            {
                Harmony h = new Harmony("pellavio.armor.Core");
                // The prefix can shrink the damage or skip the original call entirely.
                h.Patch(AccessTools.Method(typeof(EntityVehicle), "ApplyDamage", new Type[] { typeof(int) }),
                    prefix: new HarmonyMethod(typeof(MzArmor), "PreApplyDamage"));
                h.Patch(AccessTools.Method(typeof(Vehicle), "GetPlayerDamagePercent"),
                    postfix: new HarmonyMethod(typeof(MzArmor), "PostRiderShare"));
                h.Patch(AccessTools.Method(typeof(Vehicle), "GetRepairAmountNeeded"),
                    postfix: new HarmonyMethod(typeof(MzArmor), "PostRepairNeeded"));
                h.Patch(AccessTools.Method(typeof(Vehicle), "RepairParts", new Type[] { typeof(int), typeof(float) }),
                    prefix: new HarmonyMethod(typeof(MzArmor), "PreRepair"));
            }
            catch (Exception ex) { Log.Warning("[PellavioArmor] patches: " + ex.Message); }
        }
        void Awake() { Inst = this; }

        public static void Build()
        {
            // Config is read lazily on first use from CfgFor or Update, not at boot.
            if (built) return; built = true; cfgs.Clear();
            foreach (Mod m in ModManager.GetLoadedMods())
            {
                try
                {
                    if (m == null || string.IsNullOrEmpty(m.Path)) continue;
                    string f = Path.Combine(m.Path, "PellavioVehicle.txt");
                    if (!File.Exists(f)) continue;
                    foreach (string raw in File.ReadAllLines(f))
                    {
                        // Example: "armor.vehicleTank = ..." gives q at the '=' and key
                        // "armor.vehicleTank". A line with no '=' (q -1) or starting with '=' (q
                        // 0) is skipped.
                        int q = raw.IndexOf('=');
                        if (q <= 0) continue;
                        string k = raw.Substring(0, q).Trim();
                        if (!k.StartsWith("armor.")) continue;
                        // Substring(6) drops the six-character "armor." prefix, leaving
                        // "vehicleTank" as the class name.
                        string ec = k.Substring(6);
                        // The mod folder is passed along so the config's sound paths resolve
                        // relative to it.
                        cfgs[ec] = MzArmorCfg.Parse(ec, raw.Substring(q + 1).Trim(), m.Path);
                    }
                }
                catch (Exception ex) { Log.Warning("[PellavioArmor] " + (m != null ? m.Name : "?") + ": " + ex.Message); }
            }
            if (cfgs.Count > 0)
                Log.Out("[PellavioArmor] armour shields on " + cfgs.Count + " vehicle classes ("
                    + string.Join(", ", new List<string>(cfgs.Keys).ToArray()) + ")");
        }

        /// <summary>
        /// Returns null for a null vehicle, a missing EntityClass, or a class with no armor entry,
        /// so every caller treats null as "not armoured".
        /// </summary>
        public static MzArmorCfg CfgFor(EntityVehicle v)
        {
            if (!built) Build();
            MzArmorCfg c; return v != null && v.EntityClass != null && cfgs.TryGetValue(v.EntityClass.entityClassName, out c) ? c : null;
        }
        public static bool Has(EntityVehicle v) { return CfgFor(v) != null; }

        // ---- the lost shield points live in the hull's item metadata ----
        public static int Lost(Vehicle vh)
        {
            // A missing entry or any exception counts as zero lost, meaning a full shield.
            try { int n; return vh != null && vh.itemValue != null && vh.itemValue.TryGetMetadata(Key, out n) ? n : 0; }
            catch { return 0; }
        }
        public static int Left(EntityVehicle ev)
        {
            MzArmorCfg c = CfgFor(ev);
            if (c == null) return 0;
            Vehicle vh = null; try { vh = ev.GetVehicle(); } catch { }
            // Example: shield 500, lost 120 gives 380. A lost count above 500 clamps to 0.
            return Mathf.Clamp(c.shield - Lost(vh), 0, c.shield);
        }
        static void SetLost(Vehicle vh, int v)
        {
            // Write failures are swallowed, so the shield may simply not change.
            try { if (vh != null && vh.itemValue != null) vh.itemValue.SetMetadata(Key, v); } catch { }
        }
        static bool IsServer()
        {
            // No ConnectionManager, or an exception, counts as server, so a game without
            // networking behaves as the authority.
            try { ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance; return cm == null || cm.IsServer; }
            catch { return true; }
        }

        // ---- damage interception ----
        public static bool PreApplyDamage(EntityVehicle __instance, ref int damage)
        {
            try
            {
                // Hits of zero or less, and hits of 99999 or more, bypass the shield and go to the
                // vanilla path untouched.
                if (damage <= 0 || damage >= 99999) return true;
                MzArmorCfg c = CfgFor(__instance);
                if (c == null || c.shield <= 0) return true;
                Vehicle vh = __instance.GetVehicle();
                int lost = Lost(vh), left = c.shield - lost;
                if (left <= 0) return true;
                // Example: shield 500, lost 450, damage 80 gives left 50 and take 50. Lost becomes
                // 500 and 30 damage continues to the hull. With damage 40 instead, all 40 is
                // absorbed and the method returns false, so vanilla ApplyDamage is skipped.
                int take = Mathf.Min(left, damage);
                SetLost(vh, lost + take);
                damage = damage - take;
                if (Inst != null) Inst.Changed(__instance, false);
                return damage > 0; // spillover to the vanilla path, which can bring the bar down
            }
            catch (Exception ex) { Log.Warning("[PellavioArmor] damage: " + ex.Message); return true; }
        }

        // While the shield holds, the rider's share is zero. Once it is down, the crew takes its share.
        public static void PostRiderShare(Vehicle __instance, ref float __result)
        {
            try
            {
                EntityVehicle ev = __instance.entity;
                MzArmorCfg c = CfgFor(ev);
                // Only classes whose config sets riders get the zero share, and only while at
                // least one shield point remains.
                if (c != null && c.riders && Left(ev) > 0) __result = 0f;
            }
            catch { }
        }
        // The repair amount needed counts the hull plus the lost shield points.
        public static void PostRepairNeeded(Vehicle __instance, ref int __result)
        {
            try
            {
                MzArmorCfg c = CfgFor(__instance.entity);
                // Example: vanilla needs 200 for the hull and 150 shield points are lost, so 350
                // is reported.
                if (c != null) __result = __result + Mathf.Clamp(Lost(__instance), 0, c.shield);
            }
            catch { }
        }
        // Hull first, up to its max. Whatever is left goes to the shield.
        public static bool PreRepair(Vehicle __instance, int _add, float _percent)
        {
            try
            {
                EntityVehicle ev = __instance.entity;
                MzArmorCfg c = CfgFor(ev);
                if (c == null) return true;
                // Flat amount plus a share of max health. Example: _add 100, max 2000, _percent
                // 0.1 gives 300.
                int add = _add + (int)(__instance.GetMaxHealth() * _percent);
                // Room is how much the hull can take before reaching max, never negative.
                int room = Mathf.Max(0, __instance.GetMaxHealth() - ev.Health);
                int toHull = Mathf.Min(add, room);
                if (toHull > 0) ev.Health = ev.Health + toHull;
                int lost = Lost(__instance);
                // Continuing the example: with health 1900, 100 goes to the hull and 200 remains.
                // With 150 lost, 150 goes to the shield and the other 50 is dropped.
                int toShield = Mathf.Min(add - toHull, lost);
                if (toShield > 0) { SetLost(__instance, lost - toShield); if (Inst != null) Inst.Changed(ev, true); }
                if (Inst != null)
                    Inst.Note(c.label + ": hull " + ev.Health.ToString("N0") + " / " + __instance.GetMaxHealth().ToString("N0")
                        + "   shield " + Left(ev).ToString("N0") + " / " + c.shield.ToString("N0"));
                // Returning false means vanilla RepairParts never runs for armoured vehicles, so
                // the hull healing above is the only healing applied.
                return false;
            }
            catch (Exception ex) { Log.Warning("[PellavioArmor] repair: " + ex.Message); return true; }
        }
        // the shield is server state; a client sends its own changes only on repair or while riding
        void Changed(EntityVehicle ev, bool repair)
        {
            // With no network session nothing needs syncing.
            if (!MzTurretNet.Online()) return;
            // The server only timestamps the vehicle here. Update batches and throttles the actual
            // send.
            if (IsServer()) dirtyAt[ev.entityId] = Time.time; // server: Update broadcasts to all clients
            else
            {
                bool mine = false;
                // mine is true when the vehicle's main attached entity is the local primary
                // player. Any failure leaves it false.
                try { World w = GameManager.Instance.World; mine = ev.AttachedMainEntity != null && ev.AttachedMainEntity.entityId == w.GetPrimaryPlayerId(); } catch { }
                // A client sends its current lost count for a repair or while driving the vehicle,
                // and stays silent otherwise.
                if (repair || mine) MzArmorNet.Send(ev.entityId, Lost(ev.GetVehicle()), repair);
            }
        }
        /// <summary>
        /// Applies a received lost count, clamped to 0..shield. Unknown entities and unarmoured
        /// vehicles are ignored.
        /// </summary>
        public static void Remote(World w, int veh, int lost, bool fromServer)
        {
            EntityVehicle ev = w != null ? w.GetEntity(veh) as EntityVehicle : null;
            MzArmorCfg c = CfgFor(ev);
            if (c == null) return;
            SetLost(ev.GetVehicle(), Mathf.Clamp(lost, 0, c.shield));
            // On the server, an accepted client update is marked dirty so Update re-sends it to
            // every client.
            if (!fromServer && Inst != null) Inst.dirtyAt[veh] = Time.time; // client update: re-ship to everyone
        }

        /// <summary>
        /// Last shield value seen per entity id, used to spot a drop from positive to zero.
        /// </summary>
        readonly Dictionary<int, int> lastLeft = new Dictionary<int, int>();
        /// <summary>
        /// dirtyAt holds entity ids waiting to be broadcast. sentAt holds the last send time per id
        /// for the 0.25 s throttle.
        /// </summary>
        readonly Dictionary<int, float> dirtyAt = new Dictionary<int, float>(), sentAt = new Dictionary<int, float>();
        /// <summary>
        /// Cache per full sound path. A null result is stored too, so a missing or failing file is
        /// not retried.
        /// </summary>
        readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        string note = "";
        float noteUntil;
        GUIStyle st, small;
        Texture2D bg, px;
        /// <summary>
        /// Reused each frame for the nearby-vehicle query to avoid new allocations.
        /// </summary>
        readonly List<Entity> scratch = new List<Entity>();
        void Update()
        {
            // Ticked before the world check so it runs even while no world is loaded.
            MzAmmoAware.Tick(); // runs before the world guard
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            // Leaving a world clears all per-entity state, since entity ids are world-specific.
            if (w == null) { lastLeft.Clear(); dirtyAt.Clear(); sentAt.Clear(); return; }
            if (!built) Build();
            // With no armoured classes configured there is nothing to sync or watch.
            if (cfgs.Count == 0) return;
            if (dirtyAt.Count > 0)
            {
                List<int> done = null;
                foreach (var kv in dirtyAt)
                {
                    // An id with no sentAt entry reads 0, so its first send goes out at once. An
                    // id sent within the last 0.25 s stays dirty and is retried on a later frame.
                    float at; sentAt.TryGetValue(kv.Key, out at);
                    if (Time.time - at < 0.25f) continue;
                    EntityVehicle ev = w.GetEntity(kv.Key) as EntityVehicle;
                    // The send uses the lost value at this moment, so several changes within the
                    // throttle window go out as one message. A vanished entity is dropped without
                    // sending.
                    if (ev != null) MzArmorNet.Send(kv.Key, Lost(ev.GetVehicle()), false);
                    sentAt[kv.Key] = Time.time;
                    (done = done ?? new List<int>()).Add(kv.Key);
                }
                // Removal waits until after the loop because a Dictionary cannot be changed while
                // it is enumerated.
                if (done != null) foreach (int k in done) dirtyAt.Remove(k);
            }
            // A dedicated server plays no sounds and shows no notes.
            if (GameManager.IsDedicatedServer) return;
            EntityPlayerLocal p = w.GetPrimaryPlayer(); if (p == null) return;
            scratch.Clear();
            // Bounds takes a size, so this is a 120-unit cube reaching 60 units each way from the
            // player.
            try { w.GetEntitiesInBounds(typeof(EntityVehicle), new Bounds(p.position, Vector3.one * 120f), scratch); } catch { }
            foreach (Entity e in scratch)
            {
                EntityVehicle ev = e as EntityVehicle;
                MzArmorCfg c = CfgFor(ev); if (c == null) continue;
                int left = Left(ev), prev;
                // The first sighting of a vehicle only records its value, so a vehicle that
                // appears already broken plays no sound.
                if (lastLeft.TryGetValue(ev.entityId, out prev) && prev > 0 && left <= 0)
                {
                    Play(c, c.sndBreak, ev.transform.position + Vector3.up * 1.5f);
                    // sqrMagnitude is compared with 1600, so the note appears when riding this
                    // vehicle or within 40 units of it.
                    if (p.AttachedToEntity == ev || (p.position - ev.position).sqrMagnitude < 40f * 40f)
                        Note(c.label + " shield is down: the hull now takes the damage (repair kits fix it)");
                }
                lastLeft[ev.entityId] = left;
            }
        }
        void Play(MzArmorCfg c, string rel, Vector3 at)
        {
            // Classes without a break sound stay silent.
            if (string.IsNullOrEmpty(rel)) return;
            string path = Path.Combine(c.modPath, rel);
            AudioClip cl; if (!clips.TryGetValue(path, out cl)) { cl = null; try { if (File.Exists(path)) cl = Wav.Load(path); } catch (Exception ex) { Log.Warning("[PellavioArmor] sound: " + ex.Message); } clips[path] = cl; }
            if (cl == null) return;
            // Uses the environment volume setting, falling back to 1.
            float vol = 1f; try { vol = GamePrefs.GetFloat(EnumGamePrefs.OptionsSoundVolumeEnv); } catch { }
            GameObject go = new GameObject("MzShieldBreak"); go.transform.position = at;
            // Fully 3D source, audible up to 120 units, with no Doppler shift.
            AudioSource s = go.AddComponent<AudioSource>(); s.spatialBlend = 1f; s.minDistance = 6f; s.maxDistance = 120f; s.rolloffMode = AudioRolloffMode.Logarithmic; s.dopplerLevel = 0f;
            // The temporary object outlives the clip by 0.2 s and is then destroyed.
            s.PlayOneShot(cl, vol); Destroy(go, cl.length + 0.2f);
        }
        /// <summary>
        /// A new note replaces any current one and shows for 3 s.
        /// </summary>
        void Note(string s) { if (GameManager.IsDedicatedServer) return; note = s; noteUntil = Time.time + 3f; }
        void OnGUI()
        {
            // Drawing only on Repaint keeps the other event passes from repeating the work.
            if (GameManager.IsDedicatedServer || Event.current.type != EventType.Repaint) return;
            // Styles are built lazily here because GUI.skin can only be read inside OnGUI.
            if (st == null)
            {
                bg = new Texture2D(1, 1); bg.SetPixel(0, 0, new Color(0.05f, 0.06f, 0.07f, 0.62f)); bg.Apply();
                px = new Texture2D(1, 1); px.SetPixel(0, 0, Color.white); px.Apply();
                st = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter, normal = { background = bg, textColor = new Color(0.92f, 0.93f, 0.95f) }, padding = new RectOffset(12, 12, 5, 5) };
                small = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
            }
            if (Time.time < noteUntil)
            {
                Vector2 ns = st.CalcSize(new GUIContent(note));
                GUI.Label(new Rect((Screen.width - ns.x) * 0.5f, Screen.height * 0.2f, ns.x, ns.y), note, st);
            }
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal p = w != null ? w.GetPrimaryPlayer() : null;
            EntityVehicle ev = p != null ? p.AttachedToEntity as EntityVehicle : null;
            MzArmorCfg c = CfgFor(ev); if (c == null) return;
            // mx stays at least 1 so the hull fraction never divides by zero.
            int left = Left(ev), hull = ev.Health, mx = 1;
            try { mx = Mathf.Max(1, ev.GetVehicle().GetMaxHealth()); } catch { }
            // A 300-pixel-wide pair of bars, centred, 78% of the way down the screen.
            float bw = 300f, bh = 16f, bx = (Screen.width - bw) * 0.5f, by = Screen.height * 0.78f;
            GUI.color = Color.white; GUI.DrawTexture(new Rect(bx - 4f, by - 4f, bw + 8f, bh * 2f + 12f), bg);
            // The fill is the fraction of shield left. A zero shield shows an empty bar.
            Bar(new Rect(bx, by, bw, bh), c.shield > 0 ? (float)left / c.shield : 0f, new Color(0.25f, 0.6f, 1f, 0.95f), c.label + "  " + left.ToString("N0") + " / " + c.shield.ToString("N0") + (left <= 0 ? "  DOWN" : ""));
            float h = (float)hull / mx;
            // The colour blends from red at 15% hull or less to green at 75% or more. Example: 45%
            // hull gives t 0.5, halfway between the two.
            Color hc = Color.Lerp(new Color(0.9f, 0.2f, 0.15f), new Color(0.3f, 0.85f, 0.35f), Mathf.Clamp01((h - 0.15f) / 0.6f));
            Bar(new Rect(bx, by + bh + 4f, bw, bh), h, hc, "Hull  " + hull.ToString("N0") + " / " + mx.ToString("N0"));
        }
        /// <summary>
        /// Draws a dark track, a fill clamped to 0..1 of its width, and centred text on top.
        /// </summary>
        void Bar(Rect r, float k, Color col, string txt)
        {
            GUI.color = new Color(0.15f, 0.16f, 0.18f, 0.9f); GUI.DrawTexture(r, (Texture)px);
            GUI.color = col; GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(k), r.height), (Texture)px);
            GUI.color = Color.white; GUI.Label(r, txt, small);
        }
        /// <summary>
        /// Frees the two textures created in OnGUI.
        /// </summary>
        void OnDestroy() { if (bg != null) Destroy(bg); if (px != null) Destroy(px); }
    }

    /// <summary>
    /// On the server this broadcasts to clients. On a client it goes to the server only. Offline it
    /// does nothing.
    /// </summary>
    public static class MzArmorNet
    {
        public static void Send(int veh, int lost, bool repair)
        {
            try
            {
                if (!MzTurretNet.Online()) return;
                ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                var p = NetPackageManager.GetPackage<NetPackageMzShield>().Setup(veh, lost, repair);
                if (cm.IsServer) cm.SendPackage(p, false, -1, -1, veh, null, 400, false);
                else cm.SendToServer(p, false);
            }
            catch (Exception ex) { Log.Warning("[PellavioArmor] net: " + ex.Message); }
        }
    }

    [UnityEngine.Scripting.Preserve]
    public class NetPackageMzShield : NetPackage
    {
        /// <summary>
        /// Vehicle entity id, shield points lost, and whether the change came from a repair.
        /// </summary>
        int veh, lost; bool repair;
        public NetPackageMzShield Setup(int v, int l, bool r) { veh = v; lost = l; repair = r; return this; }
        /// <summary>
        /// Must read in the same order write writes: veh, lost, repair.
        /// </summary>
        public override void read(PooledBinaryReader r) { veh = r.ReadInt32(); lost = r.ReadInt32(); repair = r.ReadBoolean(); }
        public override void write(PooledBinaryWriter w) { base.write(w); w.Write(veh); w.Write(lost); w.Write(repair); }
        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null) return;
            ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // The server applies a client's report only if the sender is riding that vehicle or
            // within 20 units (400 squared).
            if (cm == null || cm.IsServer)
            {
                EntityPlayer sp = Sender != null ? _world.GetEntity(Sender.entityId) as EntityPlayer : null;
                EntityVehicle ev = _world.GetEntity(veh) as EntityVehicle;
                if (sp == null || ev == null) return;
                bool near = (sp.AttachedToEntity != null && sp.AttachedToEntity.entityId == veh) || (sp.position - ev.position).sqrMagnitude <= 20f * 20f;
                if (!near) return;
                // fromServer false makes Remote mark the vehicle dirty, so the server
                // re-broadcasts the value.
                MzArmor.Remote(_world, veh, lost, false);
            }
            else MzArmor.Remote(_world, veh, lost, true);
        }
    }
}
