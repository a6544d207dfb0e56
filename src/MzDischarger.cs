/*
 * Adds side-mounted grenade dischargers to armoured vehicles. Per-class configs are read once from
 * each loaded mod's vehicle file, and one persistent component keeps per-vehicle state: the
 * selected grenade, auto mode and per-side reload times. Key presses and a throttled auto-defence
 * both go through Fire, which picks a side, takes grenades from storage, launches them locally and
 * sends the same parameters and random seed so peers replay the same volley through Remote. Each
 * grenade is handed to a flight component with this instance as owner; OnLaunch and Burst are the
 * public hooks for canister and impact effects. Burst draws effects on every non-dedicated peer,
 * but only the authority applies stuns, fire explosions or the smoke zone that ZoneTick uses to
 * clear enemy targets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BriteNor
{
    // Grenade dischargers: small puffs, then a timed cloud that blocks zombie sight,
    // burns, or stuns.
    [DefaultExecutionOrder(32060)]
    public class MzDischarger : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; Remote, Status and AutoOn return early or report nothing while it is null.
        /// </summary>
        public static MzDischarger Inst;
        /// <summary>
        /// Set before parsing starts, so Build runs at most once, even if a mod file throws.
        /// </summary>
        private static bool built;
        public static bool Has(EntityVehicle v) { return CfgFor(v) != null; }
        /// <summary>
        /// Reports false for vehicles that have never had state created, because S is the only
        /// place state is added.
        /// </summary>
        public static bool AutoOn(EntityVehicle v) { St s; return Inst != null && v != null && Inst.states.TryGetValue(v.entityId, out s) && s.auto; }

        /// <summary>
        /// Per-vehicle state keyed by entity id: sel indexes the config's ammo list, readyAt holds
        /// the reload end time for side 0 (left) and side 1 (right), nextAuto throttles the auto
        /// check, warned stops repeated auto "no ammo" notes, and nextSide is the next side for
        /// alternating fire.
        /// </summary>
        private class St { public int sel; public bool auto; public float[] readyAt = new float[2]; public float nextAuto; public bool warned; public int nextSide; }
        private readonly Dictionary<int, St> states = new Dictionary<int, St>();
        private readonly List<Zone> zones = new List<Zone>();
        /// <summary>
        /// A smoke zone held only on the authority: abs is the world-space centre, t0 the start
        /// time, dur the lifetime, r the full radius, and next the time of the next target check.
        /// </summary>
        private class Zone { public Vector3 abs; public float t0, dur, r; public int shooter; public float next; }
        private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Shared result list for entity queries; Enemies, Stun and ZoneTick each clear it before
        /// use, so none of them may keep it across calls.
        /// </summary>
        private readonly List<Entity> scratch = new List<Entity>();
        private readonly List<GameObject> clouds = new List<GameObject>();
        private string note = ""; private float noteUntil; private GUIStyle st; private Texture2D bg;

        private static readonly Dictionary<string, MzDischCfg> cfgs = new Dictionary<string, MzDischCfg>(StringComparer.Ordinal);
        /// <summary>
        /// Checked before any sound, light, particle or on-screen note, so a dedicated server only
        /// runs the gameplay side.
        /// </summary>
        private static bool Dedicated { get { return GameManager.IsDedicatedServer; } }

        /// <summary>
        /// Creates one persistent object that survives scene loads; a second call does nothing once
        /// Awake has set Inst.
        /// </summary>
        public static void Boot()
        {
            if (Inst != null) return;
            GameObject go = new GameObject("PellavioDischarger");
            DontDestroyOnLoad(go);
            go.AddComponent<MzDischarger>();
        }
        private void Awake() { Inst = this; }

        public static void Build()
        {
            // Configs are lazy; CfgFor and Update call this on first use.
            if (built) return;
            built = true;
            cfgs.Clear();
            foreach (Mod m in ModManager.GetLoadedMods())
            {
                try
                {
                    if (m == null || string.IsNullOrEmpty(m.Path)) continue;
                    string mf = Path.Combine(m.Path, "PellavioVehicle.txt");
                    if (!File.Exists(mf)) continue;
                    // Only lines shaped "discharger.<vehicle class>=<spec>" are used; when two
                    // mods name the same class, the later mod overwrites the earlier one.
                    foreach (string raw in File.ReadAllLines(mf))
                    {
                        int eq = raw.IndexOf('=');
                        // Skips lines with no '=' or with '=' first, since both leave no key.
                        if (eq <= 0) continue;
                        string k = raw.Substring(0, eq).Trim();
                        if (!k.StartsWith("discharger.")) continue;
                        string cls = k.Substring("discharger.".Length);
                        MzDischCfg c = MzDischCfg.Parse(cls, raw.Substring(eq + 1).Trim(), m.Path, m.Name);
                        // A spec that yields no launcher positions is dropped, so Has and CfgFor
                        // treat that class as having no dischargers.
                        if (c.pos.Count > 0) cfgs[cls] = c;
                    }
                }
                catch (Exception e) { Log.Warning("[PellavioDischarger] " + (m != null ? m.Name : "?") + ": " + e.Message); }
            }
            if (cfgs.Count > 0) Log.Out("[PellavioDischarger] grenade dischargers on " + cfgs.Count + " vehicle classes (" + string.Join(", ", new List<string>(cfgs.Keys).ToArray()) + ")");
        }

        public static MzDischCfg CfgFor(EntityVehicle v)
        {
            if (!built) Build();
            // Returns null for a null vehicle, a missing entity class or an unlisted class name;
            // callers use null as "no dischargers here".
            return v != null && v.EntityClass != null && cfgs.TryGetValue(v.EntityClass.entityClassName, out MzDischCfg c) ? c : null;
        }

        /// <summary>
        /// Creates state on first access, so any vehicle that is queried, fired or received over
        /// the network gets an entry.
        /// </summary>
        private St S(EntityVehicle v) { if (!states.TryGetValue(v.entityId, out St s)) states[v.entityId] = s = new St(); return s; }

        private static bool IsServer()
        {
            // With no connection manager, or if reading it throws, the game counts as the server,
            // which fits single-player.
            try { ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance; return cm == null || cm.IsServer; }
            catch { return true; }
        }

        private void Update()
        {
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            // Once no world is loaded, all vehicle state and smoke zones are dropped, so nothing
            // carries over to the next world.
            if (w == null) { states.Clear(); zones.Clear(); return; }
            if (!built) Build();
            if (cfgs.Count == 0) return;
            if (!Dedicated) LocalInput(w);
            // Smoke zones run only on the server, while auto-defence runs on both; AutoTick itself
            // limits which client may fire.
            if (IsServer()) { AutoTick(w); ZoneTick(w); }
            else AutoTick(w);
        }

        private void LocalInput(World w)
        {
            EntityPlayerLocal p = w.GetPrimaryPlayer();
            if (p == null) return;
            EntityVehicle v = p.AttachedToEntity as EntityVehicle;
            MzDischCfg c = CfgFor(v);
            if (c == null) return;
            int slot = v.FindAttachSlot(p);
            // Only the seat-0 driver or the main gunner may use the dischargers; a driver who only
            // drives must also be the main gunner.
            if ((slot != 0 || MzTurret.DriverOnlyDrives(v)) && !MzTurret.IsMainGunner(v, slot)) return;
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(p);
            // Ignores keys while a modal window or text input is open, so typing does not fire
            // grenades.
            if (ui == null || ui.windowManager == null || ui.windowManager.IsModalWindowOpen() || ui.windowManager.IsInputActive()) return;
            St s = S(v);
            if (MzKeys.Down(c.typeKey, KeyCode.H, MzKeys.GlType) && c.ammo.Length > 0)
            {
                // Cycles through the configured grenades; with three kinds, sel 2 wraps to 0.
                s.sel = (s.sel + 1) % c.ammo.Length;
                MzGrenadeKind gk = MzGrenadeKind.Get(c.ammo[s.sel]);
                Note("Grenades: " + (gk != null ? gk.label : c.ammo[s.sel]) + " (" + Count(p, v, c.ammo[s.sel]) + ")");
            }
            if (MzKeys.Down(c.autoKey, KeyCode.J, MzKeys.GlAuto))
            {
                s.auto = !s.auto;
                Note(s.auto ? "Auto grenade defence: ON" : "Auto grenade defence: OFF");
                Log.Out("[PellavioDischarger] " + c.cls + " auto " + (s.auto ? "on" : "off"));
            }
            if (MzKeys.Down(c.key, KeyCode.G, MzKeys.GlFire))
                Fire(w, v, c, s, -1, p, p.entityId, true);
        }

        /// <summary>
        /// Side -1 means "choose for me". Grenades are taken one per live launcher before anything
        /// launches, and the reload starts only after at least one was taken.
        /// </summary>
        private void Fire(World w, EntityVehicle v, MzDischCfg c, St s, int side, EntityPlayerLocal p, int shooter, bool manual)
        {
            if (c.ammo.Length == 0) return;
            Vector3 cenL, cenR;
            // Enemies within 40 m on each side set both the automatic side choice and the throw
            // range.
            int nL = Enemies(w, v, 40f, out cenL, 0), nR = Enemies(w, v, 40f, out cenR, 1);
            // For manual fire, the alternation advances only when the chosen side is ready, so
            // pressing during its reload keeps that side next.
            if (side < 0 && c.alternate) { side = s.nextSide; if (Time.time >= s.readyAt[side] || !manual) s.nextSide = 1 - side; }
            if (side < 0)
            {
                // Fires toward the side with more enemies; on a tie (including none) it fires
                // toward the side the camera faces in the vehicle's local frame, where positive x
                // is right.
                if (nL != nR) side = nR > nL ? 1 : 0;
                else { Camera cam = Camera.main; side = cam != null && v.transform.InverseTransformDirection(cam.transform.forward).x > 0f ? 1 : 0; }
            }
            string sideLabel = side == 1 ? "Right" : "Left";
            if (Time.time < s.readyAt[side]) { if (manual) Note(sideLabel + " dischargers reloading: " + Mathf.CeilToInt(s.readyAt[side] - Time.time) + " s"); return; }
            // The index is clamped because sel may come from older state or from the network.
            string item = c.ammo[Mathf.Clamp(s.sel, 0, c.ammo.Length - 1)];
            List<int> live = c.SideNow(v, v.transform.Find("M") ?? v.transform, side);
            int n = 0;
            // Stops at the first failed take, so n is the number of grenades actually removed,
            // between 0 and the live launcher count.
            for (int i = 0; i < live.Count; i++) { if (!Take(p, v, item)) break; n++; }
            // Manual fire always shows the message, while auto shows it once until a successful
            // volley clears warned; "or your bag" appears only for manual fire.
            if (n == 0) { if (manual || !s.warned) Note("No " + (MzGrenadeKind.Get(item) != null ? MzGrenadeKind.Get(item).label : item) + " in the vehicle storage" + (manual ? " or your bag" : "")); s.warned = true; return; }
            s.warned = false;
            Vector3 cen = side == 1 ? cenR : cenL;
            int then = side == 1 ? nR : nL;
            // Range is the flat distance to the centre of that side's enemies, clamped to the
            // configured limits, or 25 m with none. With limits 10 to 30, a centre 18 m away gives
            // 18, and one 45 m away gives 30.
            float range = then > 0 ? Mathf.Clamp(Vector3.Distance(new Vector3(cen.x, 0f, cen.z), new Vector3(v.position.x, 0f, v.position.z)), c.minRange, c.maxRange) : 25f;
            // One seed drives the scatter in Launch, so the local volley and the copy sent to
            // peers land the same way.
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            s.readyAt[side] = Time.time + c.reload;
            Note(sideLabel + " dischargers: " + n + " x " + MzGrenadeKind.Get(item).label);
            Launch(v, c, side, s.sel, n, range, seed, shooter, IsServer());
            MzDischNet.Send(v.entityId, side, s.sel, n, range, seed, shooter);
        }
        private static bool MzDiagOn { get { return Environment.GetEnvironmentVariable("PELLAVIO_DEBUG") == "1"; } }
        /// <summary>
        /// Runs the action after t seconds; with t of zero it runs straight away inside
        /// StartCoroutine.
        /// </summary>
        private IEnumerator Later(float t, Action a) { if (t > 0f) yield return new WaitForSeconds(t); a(); }

        /// <summary>Enemies in a bubble on one side of the vehicle (1 right, 0 left).</summary>
        private int Enemies(World w, EntityVehicle v, float r, out Vector3 centre, int side)
        {
            scratch.Clear();
            centre = Vector3.zero;
            int n = 0;
            // The bounds query returns a cube, and the distance check below trims it to a sphere
            // of radius r.
            try { w.GetEntitiesInBounds(typeof(EntityEnemy), new Bounds(v.position, Vector3.one * r * 2f), scratch); }
            catch { return 0; }
            foreach (Entity e in scratch)
            {
                EntityAlive a = e as EntityAlive;
                if (a == null || a.IsDead()) continue;
                if ((a.position - v.position).sqrMagnitude > r * r) continue;
                // Subtracting Origin.position moves the enemy into the same space as the vehicle
                // transform; positive local x counts as the right side.
                int rel = v.transform.InverseTransformPoint(a.position - Origin.position).x > 0f ? 1 : 0;
                if (rel != side) continue;
                centre += a.position; n++;
            }
            // The centre is the average enemy position, left at zero when no enemy is found.
            if (n > 0) centre /= n;
            return n;
        }

        /// <summary>
        /// When OwnerBagOnly holds, only the player's stock counts. Otherwise the vehicle bag
        /// counts, plus the player's bag and toolbelt while they sit in this vehicle.
        /// </summary>
        private static int Count(EntityPlayerLocal p, EntityVehicle v, string item)
        {
            ItemValue iv = ItemClass.GetItem(item, false);
            if (iv == null || iv.type <= 0) return 0;
            int n = 0;
            bool own = MzTurret.OwnerBagOnly(p, v);
            if (!own) { try { if (v.bag != null) n += v.bag.GetItemCount(iv); } catch { } }
            if (p != null && (p.AttachedToEntity == v || own)) try { n += p.bag.GetItemCount(iv) + p.inventory.GetItemCount(iv); } catch { }
            return n;
        }

        /// <summary>
        /// Removes one grenade. It checks the vehicle bag first, unless OwnerBagOnly holds, then
        /// the player's bag and then the toolbelt.
        /// </summary>
        private static bool Take(EntityPlayerLocal p, EntityVehicle v, string item)
        {
            ItemValue iv = ItemClass.GetItem(item, false);
            if (iv == null || iv.type <= 0) return false;
            bool own = MzTurret.OwnerBagOnly(p, v);
            if (!own)
            {
                try
                {
                    if (v.bag != null && v.bag.GetItemCount(iv) > 0) { v.bag.DecItem(iv, 1); try { v.SetBagModified(); } catch { } return true; }
                }
                catch { }
            }
            // The player's own stock is used only in owner-only mode or while the player sits in
            // this same vehicle.
            if (p == null || (!own && (p.AttachedToEntity == null || p.AttachedToEntity.entityId != v.entityId))) return false;
            try
            {
                if (p.bag.GetItemCount(iv) > 0) { p.bag.DecItem(iv, 1); return true; }
                if (p.inventory.GetItemCount(iv) > 0) { p.inventory.DecItem(iv, 1); return true; }
            }
            catch { }
            return false;
        }

        // ---------------- auto-defence ------------------------------------------

        private void AutoTick(World w)
        {
            foreach (KeyValuePair<int, St> kv in states)
            {
                St s = kv.Value;
                // Each vehicle with auto on is checked at most every half second, whether or not
                // it fires.
                if (!s.auto || Time.time < s.nextAuto) continue;
                s.nextAuto = Time.time + 0.5f;
                EntityVehicle v = w.GetEntity(kv.Key) as EntityVehicle;
                MzDischCfg c = CfgFor(v);
                if (c == null || v.IsDead()) continue;
                // On a client, auto-defence runs only for vehicles within 120 m of the local
                // player that MzTurret.ClientRuns allows.
                if (w.IsRemote())
                {
                    EntityPlayerLocal lp = w.GetPrimaryPlayer();
                    if (lp == null) continue;
                    if ((v.position - lp.position).sqrMagnitude > 120f * 120f) continue;
                    if (!MzTurret.ClientRuns(v, lp)) continue;
                }
                Vector3 cenL, cenR;
                int nL = Enemies(w, v, c.autoRange, out cenL, 0), nR = Enemies(w, v, c.autoRange, out cenR, 1);
                // The threshold counts enemies on both sides together, within the configured auto
                // range.
                if (nL + nR < c.autoCount) continue;
                // Prefers the more crowded side, with ties going left; it switches to the other
                // side if that one is reloading, and skips the vehicle if both are.
                int side = nR > nL ? 1 : 0;
                if (Time.time < s.readyAt[side]) side = 1 - side;
                if (Time.time < s.readyAt[side]) continue;
                EntityPlayerLocal p = w.GetPrimaryPlayer();
                int shooter = -1;
                // The seat-0 occupant is credited as the shooter, with the local player as a
                // fallback; -1 remains if neither exists.
                try { Entity att = v.GetAttached(0); if (att != null) shooter = att.entityId; } catch { }
                if (shooter < 0 && p != null) shooter = p.entityId;
                // The player's storage is offered only when they sit in this vehicle or the world
                // is remote; otherwise Take uses only the vehicle bag.
                Fire(w, v, c, s, side, (p != null && (p.AttachedToEntity == v || w.IsRemote())) ? p : null, shooter, false);
            }
        }

        // ---------------- network -----------------------------------------------

        public static void Remote(World w, int vehId, int side, int sel, int n, float range, int seed, int shooter)
        {
            // Replays a volley that another peer already paid for. No grenades are taken here;
            // only the reload timer and the launch are applied.
            if (Inst == null || w == null) return;
            EntityVehicle v = w.GetEntity(vehId) as EntityVehicle;
            MzDischCfg c = CfgFor(v);
            if (c == null) return;
            // side & 1 maps any received value to 0 or 1, so the readyAt index stays in range.
            Inst.S(v).readyAt[side & 1] = Time.time + c.reload;
            Inst.Launch(v, c, side & 1, sel, n, range, seed, shooter, IsServer());
        }

        // ---------------- the launches ------------------------------------------

        private void Launch(EntityVehicle v, MzDischCfg c, int side, int sel, int n, float range, int seed, int shooter, bool authority)
        {
            if (c.ammo.Length == 0) return;
            MzGrenadeKind g = MzGrenadeKind.Get(c.ammo[Mathf.Clamp(sel, 0, c.ammo.Length - 1)]);
            if (g == null) return;
            Transform m = v.transform.Find("M") ?? v.transform;
            List<int> live = c.SideNow(v, m, side);
            // The seeded generator is used once per grenade in launcher order, so peers with the
            // same seed and launcher list get the same range jitter.
            System.Random rng = new System.Random(seed);
            Vector3 vel0 = Vector3.zero;
            try { Rigidbody rb = v.GetComponent<Rigidbody>() ?? v.GetComponentInChildren<Rigidbody>(); if (rb != null) vel0 = rb.velocity; } catch { }
            for (int i = 0; i < Mathf.Min(n, live.Count); i++)
            {
                int pi = live[i];
                Vector3 localPos, localDir; c.Now(v, m, pi, out localPos, out localDir);
                Vector3 origin = m.TransformPoint(localPos);
                Vector3 dir = m.TransformDirection(localDir).normalized;
                // Elevation comes from the launcher's world direction, clamped to 15 to 70 degrees
                // so a flat or near-vertical tube still lobs.
                float elev = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)), 15f * Mathf.Deg2Rad, 70f * Mathf.Deg2Rad);
                // Each grenade's range is jittered to between 90% and 110% of the requested range.
                float rRange = range * (0.9f + 0.2f * (float)rng.NextDouble());
                // ch is how far the launcher sits above the vehicle base, clamped to 0 to 6 m, so
                // the shot lands at ground level.
                float ch = Mathf.Clamp(origin.y - (v.position.y - Origin.position.y), 0f, 6f);
                float cos = Mathf.Cos(elev);
                // Projectile speed for distance R, angle θ and drop h: v = sqrt(g R² / (2 cos²θ (R
                // tanθ + h))). With R 20 m, θ 45° and h 0, v is about 14 m/s.
                float vel = Mathf.Sqrt(9.81f * rRange * rRange / (2f * cos * cos * (rRange * Mathf.Tan(elev) + ch)));
                GameObject go = new GameObject("MzGrenade"); go.transform.position = origin; go.transform.rotation = Quaternion.LookRotation(dir);
                MzGrenadeFlight f = go.AddComponent<MzGrenadeFlight>();
                // The vehicle's own velocity is added so shots from a moving vehicle keep their
                // aim. Launches are staggered 0.12 s apart, and each grenade gets its own seed
                // derived from the volley seed.
                f.vel = dir * vel + vel0; f.delay = i * 0.12f; f.g = g; f.cfg = c; f.vehicle = v.transform; f.seed = seed + i * 7919; f.shooter = shooter; f.authority = authority; f.owner = this;
            }
        }

        /// <summary>The canister: launch sound, puff and flash, with the grenade's model attached.</summary>
        public void OnLaunch(MzDischCfg c, Vector3 at, Vector3 dir, MzGrenadeKind g, GameObject go)
        {
            if (Dedicated) return;
            Play(c, c.sndLaunch, at, 1f, 6f, 160f);
            Puff(c, at, dir, 0.6f);
            Flash(at, new Color(1f, 0.75f, 0.45f), 6f, 4f, 0.06f);
            GameObject m = Prefab(c, g.mesh);
            // The model is a visual child only; its colliders are removed so they cannot collide
            // with the flight.
            if (m != null) { GameObject inst = UnityEngine.Object.Instantiate(m, go.transform, false); foreach (Collider x in inst.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(x); }
        }

        /// <summary>The burst: flash-bangs, fire, or the long-lived smoke cloud with its zone.</summary>
        public void Burst(MzDischCfg c, MzGrenadeKind g, Vector3 at, int seed, int shooter, bool authority)
        {
            System.Random rng = new System.Random(seed);
            // "at" is in render space; adding Origin.position gives the world position used for
            // gameplay effects.
            Vector3 abs = at + Origin.position;
            if (g.kind == "flash")
            {
                for (int i = 0; i < 3; i++)
                {
                    // Three bangs 0.16 s apart: the first at the impact point, the others up to 3
                    // m away on x and z.
                    Vector3 o = i == 0 ? Vector3.zero : new Vector3((float)rng.NextDouble() * 6f - 3f, 0f, (float)rng.NextDouble() * 6f - 3f);
                    StartCoroutine(Later(i * 0.16f, () => { if (!Dedicated) { Play(c, g.sndBurst, at + o, 1f, 10f, 400f); Flash(at + o + Vector3.up * 0.6f, Color.white, 35f, 14f, 0.14f); Puff(c, at + o, Vector3.up, 0.8f); } }));
                }
                if (authority) Stun(abs, g, shooter);
            }
            else if (g.kind == "fire")
            {
                if (!Dedicated) { Play(c, g.sndBurst, at, 1f, 8f, 250f); Flash(at + Vector3.up * 1f, new Color(1f, 0.55f, 0.2f), 14f, 5f, Mathf.Min(8f, g.duration), true); }
                // Fire damage needs the grenade item to define an Explosion; without one, only the
                // light and sound play.
                if (authority && g.ic != null && g.ic.Properties != null && g.ic.Properties.Classes.ContainsKey("Explosion"))
                    for (int i = 0; i < Mathf.Max(1, g.fireSpots); i++)
                    {
                        // The first fire spot is at the centre, and the rest fall at random angles
                        // 2.2 to 3.2 m out, each 0.1 s after the last.
                        float a = (float)(rng.NextDouble() * Math.PI * 2); float r = i == 0 ? 0f : 2.2f + (float)rng.NextDouble();
                        Vector3 sp = abs + new Vector3(Mathf.Cos(a) * r, 0.2f, Mathf.Sin(a) * r);
                        try { GameManager.Instance.ExplosionServer(sp, World.worldToBlockPos(sp), Quaternion.identity, new ExplosionData(g.ic.Properties, g.ic.Effects), shooter, i * 0.1f, false, g.iv); }
                        catch (Exception e) { Log.Warning("[PellavioDischarger] fire: " + e.Message); }
                    }
            }
            else
            {
                if (!Dedicated) { Play(c, g.sndBurst, at, 1f, 6f, 120f); Cloud(c, g, at); }
                // Any kind other than flash or fire is handled as smoke: a visible cloud plus, on
                // the authority, a zone that ZoneTick checks.
                if (authority) zones.Add(new Zone { abs = abs, t0 = Time.time, dur = g.duration, r = g.radius, shooter = shooter });
            }
        }

        /// <summary>Flash-bang: stun and (within reach) knock enemies hit on the server.</summary>
        private void Stun(Vector3 abs, MzGrenadeKind g, int shooter)
        {
            World w = GameManager.Instance.World;
            scratch.Clear(); int done = 0;
            w.GetEntitiesInBounds(typeof(EntityEnemy), new Bounds(abs, Vector3.one * g.radius * 2f), scratch);
            foreach (Entity e in scratch)
            {
                EntityAlive a = e as EntityAlive;
                if (a == null || a.IsDead()) continue;
                float d = Vector3.Distance(a.position, abs);
                if (d > g.radius) continue;
                // Every enemy within the radius gets the stun buff, and those within knockRadius
                // also get the knock buff; done counts only enemies whose buffs were applied
                // without an exception.
                try { a.Buffs.AddBuff(g.stunBuff, shooter, true, false, -1f); if (d <= g.knockRadius) a.Buffs.AddBuff(g.knockBuff, shooter, true, false, -1f); done++; } catch { }
            }
            if (MzDiagOn) Log.Out("[PellavioDischarger] flash-bang: " + done + " enemies stunned");
        }

        /// <summary>Smoke: while the cloud lasts, enemies inside it, or whose line to their
        /// target passes through it, lose their target; the radius ramps up at the start
        /// and fades at the end.</summary>
        private void ZoneTick(World w)
        {
            // Walks backwards so expired zones can be removed in place.
            for (int k = zones.Count - 1; k >= 0; k--)
            {
                Zone z = zones[k];
                float age = Time.time - z.t0;
                if (age > z.dur) { zones.RemoveAt(k); continue; }
                if (Time.time < z.next) continue;
                z.next = Time.time + 0.25f;
                // The radius grows over the first 3 s and shrinks over the last 4 s. With r 10 and
                // dur 30, age 1.5 gives 5 and age 28 gives 5.
                float r = z.r * Mathf.Clamp01(age / 3f) * (age > z.dur - 4f ? Mathf.Clamp01((z.dur - age) / 4f) : 1f);
                // Zones under 1 m are skipped; this also covers the very start of each zone.
                if (r < 1f) continue;
                scratch.Clear();
                // The query reaches 40 m past the cloud, to catch enemies outside it whose line to
                // their target crosses it.
                w.GetEntitiesInBounds(typeof(EntityEnemy), new Bounds(z.abs, Vector3.one * (r + 40f) * 2f), scratch);
                foreach (Entity e in scratch)
                {
                    EntityAlive a = e as EntityAlive;
                    if (a == null || a.IsDead()) continue;
                    EntityAlive t = null; try { t = a.GetAttackTarget(); } catch { }
                    Vector3 chest = a.position + Vector3.up * 1.5f;
                    bool in1 = (chest - z.abs).sqrMagnitude < r * r;
                    bool in2 = t != null && SegDist(chest, t.position + Vector3.up * 1.2f, z.abs) < r;
                    if (!in1 && !in2) continue;
                    // Both attack and revenge targets are cleared, so the enemy loses its target
                    // on this check.
                    try { a.SetAttackTarget(null, 0); a.SetRevengeTarget(null); } catch { }
                }
            }
        }
        private static float SegDist(Vector3 a, Vector3 b, Vector3 p)
        {
            // t is where the closest point to p falls along a–b, clamped to the segment; the
            // minimum divisor covers a and b being the same point.
            Vector3 ab = b - a; float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
            return Vector3.Distance(a + ab * t, p);
        }

        // ---------------- rendering ---------------------------------------------

        private GameObject Prefab(MzDischCfg c, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string key = c.modName + ":" + name;
            // Failed loads are cached as null too, so a missing prefab is looked up and warned
            // about only once.
            if (prefabs.TryGetValue(key, out GameObject p)) return p;
            try { p = DataLoader.LoadAsset<GameObject>(MzTurret.AssetRef(c.modName, c.bundle + "?" + name), false); }
            catch (Exception e) { Log.Warning("[PellavioDischarger] " + name + ": " + e.Message); }
            if (p == null) Log.Warning("[PellavioDischarger] prefab not found: " + c.bundle + "?" + name);
            prefabs[key] = p; return p;
        }
        private void Puff(MzDischCfg c, Vector3 at, Vector3 dir, float scale)
        {
            GameObject pre = Prefab(c, "mz66Puff"); if (pre == null) return;
            // Falls back to pointing up when the direction is close to zero, which LookRotation
            // cannot use.
            GameObject go = UnityEngine.Object.Instantiate(pre, at, Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir : Vector3.up));
            go.transform.localScale = Vector3.one * scale;
            foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>()) p.Play();
            UnityEngine.Object.Destroy(go, 6f);
        }
        private void Cloud(MzDischCfg c, MzGrenadeKind g, Vector3 at)
        {
            GameObject pre = Prefab(c, "mz66Smoke"); if (pre == null) return;
            clouds.RemoveAll(x => x == null);
            // At most eight clouds exist at once, and the oldest is destroyed first; clouds
            // already removed by their timers are dropped above.
            while (clouds.Count >= 8) { UnityEngine.Object.Destroy(clouds[0]); clouds.RemoveAt(0); }
            GameObject go = UnityEngine.Object.Instantiate(pre, at, Quaternion.identity);
            clouds.Add(go);
            foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>()) p.Play();
            AudioClip clip = Clip(c, g.sndLoop);
            if (clip != null)
            {
                AudioSource src = Src(go, 4f, 60f);
                src.clip = clip; src.loop = true; src.volume = Vol() * 0.7f; src.Play();
                // The loop's fade point is set 3 s before the smoke duration ends.
                go.AddComponent<MzFadeAudio>().at = g.duration - 3f;
            }
            // The object lives 10 s past the smoke duration.
            UnityEngine.Object.Destroy(go, g.duration + 10f);
        }
        private void Flash(Vector3 at, Color col, float range, float intensity, float time, bool flicker = false)
        {
            GameObject go = new GameObject("MzGrenadeLight");
            go.transform.position = at;
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point; l.color = col; l.range = range; l.intensity = intensity; l.shadows = LightShadows.None;
            MzLightFade f = go.AddComponent<MzLightFade>();
            f.time = time; f.flicker = flicker; f.i0 = intensity;
        }
        private void Play(MzDischCfg c, string rel, Vector3 at, float vol, float min, float max)
        {
            AudioClip clip = Clip(c, rel); if (clip == null) return;
            GameObject go = new GameObject("MzGrenadeSnd"); go.transform.position = at;
            AudioSource src = Src(go, min, max);
            src.pitch = UnityEngine.Random.Range(0.95f, 1.05f);
            src.PlayOneShot(clip, Vol() * vol);
            // Higher pitch plays the clip faster, so its lifetime is the clip length divided by
            // pitch, plus a small margin.
            UnityEngine.Object.Destroy(go, clip.length / src.pitch + 0.2f);
        }
        private static AudioSource Src(GameObject go, float min, float max)
        {
            AudioSource s = go.AddComponent<AudioSource>();
            // Full 3D sound with logarithmic falloff between min and max distance, and no Doppler
            // pitch shift from the moving vehicle.
            s.spatialBlend = 1f; s.minDistance = min; s.maxDistance = max; s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.dopplerLevel = 0f; s.playOnAwake = false;
            return s;
        }
        /// <summary>
        /// Falls back to full volume if the setting cannot be read.
        /// </summary>
        private static float Vol() { try { return GamePrefs.GetFloat(EnumGamePrefs.OptionsSfxVolume); } catch { return 1f; } }
        private AudioClip Clip(MzDischCfg c, string rel)
        {
            if (string.IsNullOrEmpty(rel)) return null;
            string p = Path.Combine(c.modPath, rel);
            if (clips.TryGetValue(p, out AudioClip cl)) return cl;
            cl = null;
            try { if (File.Exists(p)) cl = Wav.Load(p); else Log.Warning("[PellavioDischarger] sound not found: " + rel); }
            catch (Exception e) { Log.Warning("[PellavioDischarger] sound " + rel + ": " + e.Message); }
            // Missing or broken sounds are cached as null, so each file path is tried only once.
            clips[p] = cl; return cl;
        }

        private void Note(string s)
        {
            if (Dedicated) return;
            // Notes overwrite each other and show for 2.5 s.
            note = s; noteUntil = Time.time + 2.5f;
        }

        public static string Status(EntityVehicle v, EntityPlayerLocal p)
        {
            MzDischCfg c = CfgFor(v);
            if (c == null || Inst == null || c.ammo.Length == 0) return "";
            St s = Inst.S(v);
            MzGrenadeKind g = MzGrenadeKind.Get(c.ammo[Mathf.Clamp(s.sel, 0, c.ammo.Length - 1)]);
            // Shows "ready", or the remaining seconds rounded up, so 2.3 s left reads "3 s".
            Func<int, string> ready = k => Time.time >= s.readyAt[k] ? "ready" : Mathf.CeilToInt(s.readyAt[k] - Time.time) + " s";
            return "Grenades: " + (g != null ? g.label : "?") + " x" + Count(p, v, c.ammo[Mathf.Clamp(s.sel, 0, c.ammo.Length - 1)])
                + "   L " + ready(0) + "   R " + ready(1) + (s.auto ? "   AUTO" : "");
        }

        private void OnGUI()
        {
            // Draws only during Repaint so each label is drawn once per frame; the style is built
            // lazily here because GUI.skin is used only inside OnGUI.
            if (Dedicated || Event.current.type != EventType.Repaint) return;
            if (st == null)
            {
                bg = new Texture2D(1, 1); bg.SetPixel(0, 0, new Color(0.05f, 0.06f, 0.07f, 0.62f)); bg.Apply();
                st = new GUIStyle(GUI.skin.label); st.fontSize = 13; st.alignment = TextAnchor.MiddleCenter;
                st.normal.background = bg; st.normal.textColor = new Color(0.92f, 0.93f, 0.95f, 1f);
                st.padding = new RectOffset(12, 12, 5, 5);
            }
            if (Time.time < noteUntil)
            {
                Vector2 sz = st.CalcSize(new GUIContent(note));
                GUI.Label(new Rect((Screen.width - sz.x) * 0.5f, Screen.height * 0.25f, sz.x, sz.y), note, st);
            }
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal p = w != null ? w.GetPrimaryPlayer() : null;
            EntityVehicle v = p != null ? p.AttachedToEntity as EntityVehicle : null;
            if (v == null || !Has(v)) return;
            int slot = v.FindAttachSlot(p);
            // Uses the same seat rule as LocalInput, so only crew members who can fire see the
            // status line.
            if ((slot != 0 || MzTurret.DriverOnlyDrives(v)) && !MzTurret.IsMainGunner(v, slot)) return;
            string txt = Status(v, p);
            if (txt.Length == 0) return;
            Vector2 size = st.CalcSize(new GUIContent(txt));
            GUI.Label(new Rect(Screen.width * 0.5f - size.x * 0.5f, Screen.height * 0.84f, size.x, size.y), txt, st);
        }
        private void OnDestroy() { if (bg != null) UnityEngine.Object.Destroy(bg); }
    }
}
