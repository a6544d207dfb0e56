/*
 * Recognises this mod's bombs among the game's explosions by the yaw of the blast rotation, then
 * reacts on both sides of the network. Harmony postfixes run after the game's own explosion code:
 * on clients, Post mutes the stock explosion audio and shows the bomb's effects, and on the
 * server, CraterPost hands the blast to MzAirCrater.Carve. Carve removes blocks the scaled blast
 * damage can finish, scorches the ground, and sends every change in one batch. MzAirSnd keeps
 * static clip, source and gun-loop state, so Load must succeed before any bomb sound plays, and
 * GunTick must keep being called for gun loops to stop.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BriteNor
{
    // Hooks the game's explosions: a bomb of this mod is recognised by the yaw of its
    // blast rotation, gets its own blast effects and sound, and carves a crater.
    public static class MzAirBlast
    {
        /// <summary>
        /// Set true only once the client blast postfix has been installed; the crater patch does
        /// not touch it.
        /// </summary>
        public static bool On;

        // The rotation a bomb's blast is given, so that the blast can be told apart later.
        public static Quaternion Mark(int type)
        {
            // A type with no weapon entry gets yaw 0, which FromYaw must map back to 0 ("no bomb")
            // for the blast checks to ignore it.
            var w = MzAirWeapons.Get(type);
            return Quaternion.Euler(0f, w != null ? w.markYaw : 0f, 0f);
        }

        /// <summary>
        /// Installs both postfixes under separate Harmony ids. Each is wrapped in its own try, so
        /// an exception in the first install still lets the crater patch be tried.
        /// </summary>
        public static void Patch()
        {
            try
            {
                // The method is looked up by name across public and non-public instance members.
                // Harmony binds the postfix's parameters by name, so Post's parameter names must
                // match ExplosionClient's and "__result" receives its returned GameObject.
                MethodInfo target = typeof(GameManager).GetMethod("ExplosionClient", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo post = typeof(MzAirBlast).GetMethod("Post", BindingFlags.Static | BindingFlags.NonPublic);
                if (target == null || post == null)
                {
                    Log.Warning("[PellavioAir] blast effects for other players off: GameManager.ExplosionClient not found");
                }
                else
                {
                    new Harmony("pellavio.f117.blast").Patch(target, null, new HarmonyMethod(post));
                    On = true;
                    Log.Out("[PellavioAir] blast patch on (GameManager.ExplosionClient)");
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[PellavioAir] blast effects for other players off: " + ex.Message);
            }
            try
            {
                // Only the target is null-checked here; CraterPost's parameter names must likewise
                // match explode's for Harmony to bind them.
                MethodInfo target = typeof(GameManager).GetMethod("explode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo post = typeof(MzAirBlast).GetMethod("CraterPost", BindingFlags.Static | BindingFlags.NonPublic);
                if (target == null)
                {
                    Log.Warning("[PellavioAir] crater off: GameManager.explode not found");
                    return;
                }
                new Harmony("pellavio.f117.crater").Patch(target, null, new HarmonyMethod(post));
                Log.Out("[PellavioAir] crater patch on (GameManager.explode)");
            }
            catch (Exception ex)
            {
                Log.Warning("[PellavioAir] crater off: " + ex.Message);
            }
        }

        // After the server's explosion: carve the crater, unless the item that exploded
        // switches it off with its MzCrater property.
        private static void CraterPost(Vector3 _worldPos, Quaternion _rotation, ExplosionData _explosionData, int _entityId, ItemValue _itemValueExplosionSource)
        {
            try
            {
                // Only a level blast (pitch and roll within 0.01° of zero) can carry a bomb mark;
                // any tilted rotation is left to the game.
                var e = _rotation.eulerAngles;
                if (Mathf.Abs(Mathf.DeltaAngle(e.x, 0f)) > 0.01f ||
                    Mathf.Abs(Mathf.DeltaAngle(e.z, 0f)) > 0.01f) return;
                // Type 0 means the yaw matched no weapon, so this was an ordinary explosion.
                int type = MzAirWeapons.FromYaw(e.y);
                if (type == 0) return;
                ItemClass item = _itemValueExplosionSource != null ? _itemValueExplosionSource.ItemClass : null;
                // The crater is skipped only when the source item has MzCrater and it parses as
                // false; an item without the property, or no item at all, still gets a crater.
                if (item != null && item.Properties.Values.ContainsKey("MzCrater") &&
                    !StringParsers.ParseBool(item.Properties.Values["MzCrater"], 0, -1, true)) return;
                MzAirCrater.Carve(_worldPos, _explosionData, _entityId, type);
            }
            catch (Exception ex)
            {
                Log.Warning("[PellavioAir] crater failed: " + ex.Message);
            }
        }

        // After a client's explosion: the bomb is read from the blast's rotation (level,
        // with the bomb's own yaw) and checked against its blast radius.
        private static void Post(Vector3 _center, Quaternion _rotation, int _index, float _blastRadius, GameObject __result)
        {
            try
            {
                // Same level-rotation test as CraterPost, so both sides recognise the same blasts.
                var e = _rotation.eulerAngles;
                if (Mathf.Abs(Mathf.DeltaAngle(e.x, 0f)) > 0.01f ||
                    Mathf.Abs(Mathf.DeltaAngle(e.z, 0f)) > 0.01f) return;
                int type = MzAirWeapons.FromYaw(e.y);
                if (type == 0) return;
                // The yaw alone is not trusted: the radius the game reports must match the bomb's
                // within 1 after truncating both, e.g. 12.7 and 12.2 both give 12 and pass, while
                // 12.7 against 14.0 fails.
                float ps = MzAirPlanes.BlastRadius(type);
                if (Mathf.Abs((int)ps - (int)_blastRadius) > 1) return;
                // switch off the game's own explosion sound for this blast; the mod plays its own
                if (__result != null)
                {
                    // srcs counts both the disabled AudioPlayer components and the muted
                    // AudioSources, for the debug line only.
                    int srcs = 0;
                    foreach (var ap in __result.GetComponentsInChildren<AudioPlayer>(true))
                    {
                        ap.enabled = false;
                        srcs++;
                    }
                    // Sources are both stopped and muted, so one already playing is silenced and a
                    // later Play on it stays inaudible; inactive children are included.
                    foreach (var s in __result.GetComponentsInChildren<AudioSource>(true))
                    {
                        s.Stop();
                        s.mute = true;
                        srcs++;
                    }
                    if (MzDbg.On)
                        Log.Out("[PellavioAir] the game's explosion sound for this bomb: " + srcs + " players switched off");
                }
                // The effects are placed at the centre offset by Origin.position, and sized by the
                // bomb's own blast radius rather than the game's value.
                MzAirPlanes.BlastFx(type, _center - Origin.position, ps);
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioAir] blast effects failed: " + e.Message);
            }
        }
    }

    public static class MzAirCrater
    {
        // The crater's width in metres.
        public static float Width(int type)
        {
            // An unknown type falls back to 8.8 m; a weapon whose crater is 0 or less disables
            // carving.
            var w = MzAirWeapons.Get(type);
            return w == null ? 8.8f : w.crater;
        }

        // Removes the blocks inside a half sphere below the bomb, with a shallow bowl above
        // it, wherever the blast's damage is enough to destroy them; then turns the ground
        // at the bottom and around the hole to burnt ground. Runs on the server only, and
        // keeps out of land claims and, if the server uses them, trader areas.
        public static void Carve(Vector3 worldPos, ExplosionData data, int ownerId, int type)
        {
            // Only the server carves, and it sends the result to clients through SetBlocksRPC at
            // the end.
            var world = GameManager.Instance == null ? null : GameManager.Instance.World;
            if (world == null || !SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer) return;
            if (Width(type) <= 0f) return;
            // Example with width 8.8: radius 4.4 and bowl 2.64; span becomes ceil(4.4)+1 = 6, so a
            // 13 by 13 column grid is checked.
            float radius = Width(type) * 0.5f;
            float bowl = Width(type) * 0.3f;
            // floor is the height the crater's shape is measured from: the blast's y plus the
            // weapon's craterDeep, or the blast's y when the weapon is unknown.
            float floor = worldPos.y + (MzAirWeapons.Get(type) != null ? MzAirWeapons.Get(type).craterDeep : 0f);
            var owner = world.GetEntity(ownerId) as EntityAlive;
            var pdl = GameManager.Instance.persistentPlayers == null ? null : GameManager.Instance.persistentPlayers.GetPlayerDataFromEntityID(ownerId);
            bool traders = World.SandboxUseTraderArea == TraderAreaStates.True;
            // tP is the block containing the blast; block centres (x+0.5, z+0.5) are measured
            // against the exact blast position.
            Vector3i tP = World.worldToBlockPos(worldPos);
            int span = Mathf.CeilToInt(radius) + 1;
            var changes = new System.Collections.Generic.List<BlockChangeInfo>();
            // done holds every removed block position, so a multi-block parent reached through
            // several children is destroyed once, and the burn pass skips positions already
            // removed.
            var done = new System.Collections.Generic.HashSet<Vector3i>();
            int keptCorner = 0;
            for (int dx = -span; dx <= span; dx++)
                for (int dz = -span; dz <= span; dz++)
                {
                    float hx = tP.x + dx + 0.5f - worldPos.x;
                    float hz = tP.z + dz + 0.5f - worldPos.z;
                    float hd = Mathf.Sqrt(hx * hx + hz * hz);
                    // Columns whose centre lies outside the circle of the given radius are left
                    // untouched.
                    if (hd > radius) continue;
                    float t = hd / radius; // 0 in the dead centre, 1 at the edge
                    // The column runs from top, up to one bowl depth below floor, to bottom, the
                    // sphere surface above floor. At the centre (t = 0) with the 8.8 m example it
                    // spans floor−2.64 to floor+4.4; at the rim both equal floor.
                    float top = floor - bowl * (1f - t * t);
                    float bottom = floor + Mathf.Sqrt(radius * radius - hd * hd);
                    // The land-claim modifier is read once per column, at floor height; 0 or less
                    // protects the whole column from this blast.
                    float mod = world.GetLandProtectionHardnessModifier(new Vector3i(tP.x + dx, Mathf.FloorToInt(floor), tP.z + dz), owner, pdl);
                    if (mod <= 0f) continue;
                    // A block is included only when its centre (y+0.5) lies between top and
                    // bottom, which the next checks enforce.
                    for (int y = Mathf.FloorToInt(top); y <= Mathf.FloorToInt(bottom); y++)
                    {
                        // Layers below y = 2 are never removed.
                        if (y < 2) continue;
                        if (y + 0.5f < top) continue;
                        if (y + 0.5f > bottom) continue;
                        Vector3i bp = new Vector3i(tP.x + dx, y, tP.z + dz);
                        BlockValue bv = world.GetBlock(bp);
                        if (bv.isair || bv.isWater) continue;
                        // A child cell of a multi-block stands for its parent, so the parent
                        // position is resolved and its block read instead.
                        if (bv.ischild)
                        {
                            bp = bv.Block.multiBlockPos.GetParentPos(bp, bv);
                            bv = world.GetBlock(bp);
                            if (bv.isair) continue;
                        }
                        // The parent may already be destroyed through another child cell.
                        if (done.Contains(bp)) continue;
                        if (traders && world.IsWithinTraderArea(bp)) continue;

                        var b = bv.Block;
                        float hardness = b.GetHardness();
                        float res = b.GetExplosionResistance();
                        // how far out from the centre, relative to the bowl above or the sphere below
                        float depth = (y + 0.5f - floor) / (y + 0.5f < floor ? bowl : radius);
                        // depth is the vertical offset scaled by the bowl below floor or the
                        // radius above it, and fall combines it with t. Damage then falls from
                        // full BlockDamage at the centre (fall 0) to half at the shape's edge
                        // (fall 1).
                        float fall = Mathf.Clamp01(Mathf.Sqrt(t * t + depth * depth));
                        float damage = data.BlockDamage * (1f - 0.5f * fall) * (owner != null ? owner.GetBlockDamageScale(bv.isTerrain) : 1f);
                        // Damage is divided by hardness times the claim modifier and scaled by the
                        // material's multiplier. A block of hardness 0 instead gets MaxDamage/mod,
                        // which with mod 1 is exactly enough to destroy it.
                        if (hardness > 0f)
                        {
                            damage = damage * (1f - res) / (hardness * mod);
                            if (data.damageMultiplier != null && b.blockMaterial != null)
                                damage *= data.damageMultiplier.Get(b.blockMaterial.DamageCategory);
                        }
                        else damage = b.MaxDamage / mod;
                        // a block is only destroyed if the damage finishes it; otherwise it is counted
                        if (damage + bv.damage < b.MaxDamage) { keptCorner++; continue; }

                        // Only non-terrain blocks get the explosion callback; its exceptions are
                        // swallowed so one block cannot stop the crater.
                        if (!bv.isTerrain)
                        {
                            // the block's own handling of being destroyed by an explosion
                            try { b.OnBlockDestroyedByExplosion(world, bp, bv, ownerId); } catch (Exception) { }
                        }
                        // Removal is only queued: the world still holds the old blocks until
                        // SetBlocksRPC runs below.
                        done.Add(bp);
                        changes.Add(new BlockChangeInfo(bp, BlockValue.Air, true));
                    }
                }
            // The topmost terrain at the bottom of the hole, and earth around it, becomes burnt ground.
            int burnt = 0;
            // If the burnt ground block cannot be resolved (it comes back as air), the whole burn
            // pass is skipped.
            var burnGround = Block.GetBlockValue("terrBurntForestGround");
            if (!burnGround.isair)
            {
                // The burn ring reaches 1.5 m beyond the crater radius.
                int span2 = Mathf.CeilToInt(radius + 1.5f);
                for (int dx = -span2; dx <= span2; dx++)
                for (int dz = -span2; dz <= span2; dz++)
                {
                    float hx = tP.x + dx + 0.5f - worldPos.x;
                    float hz = tP.z + dz + 0.5f - worldPos.z;
                    // Outside the radius+1.5 circle the column is skipped, e.g. with radius 4.4
                    // anything beyond 5.9 m.
                    if (hx * hx + hz * hz > (radius + 1.5f) * (radius + 1.5f)) continue;
                    // from above downward, only the first solid block of each column
                    for (int y = Mathf.FloorToInt(floor + 2f); y >= Mathf.FloorToInt(floor - bowl - 2f) && y >= 2; y--)
                    {
                        // Each column is scanned downward from floor+2 to floor−bowl−2, never
                        // below y = 2.
                        var bp = new Vector3i(tP.x + dx, y, tP.z + dz);
                        // Removed blocks are still in the world at this point, so done is what
                        // lets the scan look past them to the new bottom.
                        if (done.Contains(bp)) continue;
                        BlockValue bv = world.GetBlock(bp);
                        if (bv.isair) continue;
                        // Inside the radius any terrain material is burnt; in the outer ring only
                        // material of the "earth" damage category.
                        bool middle = hx * hx + hz * hz <= radius * radius;
                        // The first solid block ends the scan of its column either way; this
                        // condition leaves it unchanged when it fails the material, trader-area or
                        // already-burnt test.
                        if (!bv.isTerrain || bv.Block.blockMaterial == null ||
                            (!middle && bv.Block.blockMaterial.DamageCategory != "earth") ||
                            bv.type == burnGround.type ||
                            (traders && world.IsWithinTraderArea(bp)))
                            break;
                        // A copy of the burnt block value with damage reset, so every replaced
                        // block starts undamaged.
                        BlockValue nv = burnGround;
                        nv.damage = 0;
                        changes.Add(new BlockChangeInfo(bp, nv, true));
                        burnt++;
                        break;
                    }
                }
            }
            // Removals and burns go out in one batch, removals first in the list.
            if (changes.Count > 0)
                GameManager.Instance.SetBlocksRPC(changes, null);
            // The "too strong" count is per block cell reached, so a multi-block reached through
            // several cells can be counted more than once.
            Log.Out("[PellavioAir] crater: " + Width(type).ToString("F1") + " m wide, " + bowl.ToString("F1") + " m deep at " + worldPos.ToString("F0") + ": "
                + done.Count + " blocks removed, " + keptCorner + " too strong, " + burnt + " burnt");
        }
    }

    // The bomb sounds: the whistle on the way down, the explosion made of several clips
    // chosen by distance and scheduled for when the sound arrives, a burning loop, the
    // loading sound and the weapons' firing sounds.
    public static class MzAirSnd
    {
        /// <summary>
        /// Every bomb sound source is cloned from this game prefab, which must carry an
        /// AudioSource.
        /// </summary>
        const string SourcePrefab = "@:Sounds/Prefabs/AudioSource_Vehicle.prefab";
        /// <summary>
        /// Speed of sound in m/s, used for the arrival delay and for the whistle's Doppler pitch.
        /// </summary>
        public const float SoundSpeed = 343f;
        const float WhistleReach = 1200f;
        /// <summary>
        /// Declared here, but Boom caps its boost with a literal 3 rather than reading this
        /// constant.
        /// </summary>
        const float MaxBoost = 3f;

        static AudioClip cWhistle;
        static AudioClip cBoom;
        static AudioClip cMid;
        static AudioClip cFar;
        static AudioClip cShock;
        static AudioClip cFire;
        static AudioClip cLoad;
        static GameObject srcPrefab;
        static bool loaded;
        static bool failed;

        public static float BaseVol { get { return baseVol; } }

        static float baseVol = 1f;

        /// <summary>
        /// A single attempt: loaded is set before the clips are read, and failed, once set, makes
        /// every later call return false, so a missing clip disables the bomb sounds for the rest
        /// of the session.
        /// </summary>
        public static bool Load()
        {
            if (failed) return false;
            if (loaded) return true;
            loaded = true;
            cWhistle = Clip("mzf117_whistle");
            cBoom = Clip("mzf117_boom");
            cMid = Clip("mzf117_boommid");
            cFar = Clip("mzf117_boomfar");
            cShock = Clip("mzf117_shock");
            cFire = Clip("mzf117_fire");
            srcPrefab = DataLoader.LoadAsset<GameObject>(SourcePrefab);
            if (cWhistle == null || cBoom == null || cMid == null || cFar == null || cShock == null || cFire == null ||
                srcPrefab == null || srcPrefab.GetComponent<AudioSource>() == null)
            {
                failed = true;
                Log.Error("[PellavioAir] bomb sounds off (clips or sound source missing)");
                return false;
            }
            // The loading clip is not part of this check; LoadSound fetches it on its own.
            baseVol = 1f; // the player's own sound volume is applied to each shot instead
            return true;
        }

        // The loading sound, played at the plane, held as one source.
        static AudioSource loadSrc;
        /// <summary>
        /// Exposed only as a constant; LoadSound times the source's destruction from the clip's
        /// real length instead.
        /// </summary>
        public const float LoadClipSeconds = 3f;

        /// <summary>
        /// Plays once at the plane; a new call replaces the previous loading sound through
        /// LoadStop.
        /// </summary>
        public static void LoadSound(Transform jet)
        {
            if (!Load()) return;
            // cLoad is fetched lazily and retried on each call until found.
            if (cLoad == null)
            {
                cLoad = Clip("mzf117_load");
                if (cLoad == null) return;
            }
            LoadStop();
            loadSrc = Src(jet, Vector3.zero, cLoad, false, 6f, 60f);
            loadSrc.volume = baseVol * 0.9f;
            loadSrc.Play();
            // The source object destroys itself 0.3 s after the clip ends; until then LoadStop can
            // cut it short.
            UnityEngine.Object.Destroy(loadSrc.gameObject, cLoad.length + 0.3f);
        }

        // Every weapon's firing sound, the clip loaded by name once and cached. One source
        // per gun, held on the gun itself; a gun's loop keeps playing while shots keep coming.
        static readonly System.Collections.Generic.Dictionary<string, AudioClip> shots = new System.Collections.Generic.Dictionary<string, AudioClip>();

        /// <summary>
        /// Two modes share one source per transform: a one-shot for single shots, and a looping
        /// clip for guns that GunTick stops after a gap. Dedicated servers play nothing.
        /// </summary>
        public static void Shot(Transform at, string name, bool gun)
        {
            if (at == null || GameManager.IsDedicatedServer) return;
            AudioClip clip;
            // A missing clip is cached as null, so its warning is logged once and later calls
            // return quietly.
            if (!shots.TryGetValue(name, out clip))
            {
                clip = Clip("mzair_" + name);
                shots[name] = clip;
                if (clip == null) { Log.Warning("[PellavioAir] sound mzair_" + name + " not found"); }
            }
            if (clip == null) return;
            float vol = 1f;
            // The overall game volume is applied per shot; if reading it throws, 1 is used.
            try { vol = GamePrefs.GetFloat(EnumGamePrefs.OptionsOverallAudioVolumeLevel); } catch {}
            // Sources are keyed by the transform's instance id; a destroyed holder compares equal
            // to null and is rebuilt.
            int key = at.GetInstanceID();
            AudioSource s;
            if (!gunSrc.TryGetValue(key, out s) || s == null)
            {
                var hold = new GameObject("PellavioAirShot");
                hold.transform.SetParent(at, false); // rides the gun
                s = hold.AddComponent<AudioSource>();
                s.spatialBlend = 1f;
                s.minDistance = 8f;
                s.maxDistance = 600f;
                s.rolloffMode = AudioRolloffMode.Logarithmic;
                s.dopplerLevel = 0f;
                s.playOnAwake = false;
                gunSrc[key] = s;
            }
            // Single shots layer over each other through PlayOneShot and never touch the loop
            // state.
            if (!gun) { s.PlayOneShot(clip, vol); return; }
            // The loop restarts only when the clip changed or playback stopped, so repeated calls
            // keep one continuous loop.
            if (s.clip != clip || !s.isPlaying)
            {
                s.clip = clip;
                s.loop = true;
                s.volume = vol;
                s.Play();
            }
            // Each shot extends the loop's life by 0.18 s; GunTick stops it once that passes
            // without another shot.
            gunUntil[key] = Time.time + 0.18f;
        }

        /// <summary>
        /// Entries are never removed, so ids of destroyed guns remain with null sources, which
        /// GunTick skips.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, AudioSource> gunSrc = new System.Collections.Generic.Dictionary<int, AudioSource>();
        static readonly System.Collections.Generic.Dictionary<int, float> gunUntil = new System.Collections.Generic.Dictionary<int, float>();

        public static void LoadStop()
        {
            if (loadSrc != null) UnityEngine.Object.Destroy(loadSrc.gameObject);
            loadSrc = null;
        }

        // Stops each gun's firing loop once its shots stop coming.
        public static void GunTick()
        {
            // Only looping sources are stopped; one-shot playback on the same source runs out by
            // itself.
            foreach (var kv in gunSrc)
            {
                float until;
                if (kv.Value != null && kv.Value.loop && kv.Value.isPlaying &&
                    gunUntil.TryGetValue(kv.Key, out until) && Time.time > until)
                    kv.Value.Stop();
            }
        }

        // All the clips come from the mod's one sound bundle, picked by name.
        static AudioClip Clip(string n)
        {
            // Every clip is read by name from the bundle in the mod's folder; a missing name comes
            // back as null, which callers check.
            return DataLoader.LoadAsset<AudioClip>("#@modfolder(BriteNor):Resources/mzairsounds.unity3d?" + n);
        }

        // A source on its own object. With a parent it rides it (the whistle on the bomb);
        // without one it stays where it was put.
        static AudioSource Src(Transform parent, Vector3 at, AudioClip c, bool loop, float min, float max)
        {
            // Needs srcPrefab, so it is only reached after a successful Load.
            var o = parent != null ? UnityEngine.Object.Instantiate(srcPrefab, parent, false) : UnityEngine.Object.Instantiate(srcPrefab, at, Quaternion.identity);
            o.name = "mzF117BombSound";
            // Only free-standing sources are passed to MzAirFx.Track; sources with a parent go
            // with that parent.
            if (parent == null) MzAirFx.Track(o.transform);
            var s = o.GetComponent<AudioSource>();
            s.Stop();
            s.clip = c;
            s.loop = loop;
            s.playOnAwake = false;
            s.dopplerLevel = 0f; // the arrival times are worked out by hand
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = min;
            s.maxDistance = max;
            s.volume = baseVol;
            s.priority = 40;
            s.spread = 60f;
            return s;
        }

        // A source whose range is so large that its volume does not fall off with distance.
        static AudioSource Flat(Vector3 at, AudioClip c)
        {
            // With linear rolloff starting at 90000 m, the level stays at the set volume at any
            // distance within play, so distance shaping is done by the callers.
            var s = Src(null, at, c, false, 90000f, 90001f);
            s.priority = 0;
            return s;
        }

        /// <summary>
        /// Starts silent at a random point in the loop so that several fires do not play in step;
        /// the caller owns the returned source and sets its volume.
        /// </summary>
        public static AudioSource Fire(Vector3 at)
        {
            if (!Load()) return null;
            var s = Src(null, at, cFire, true, 8f, 220f);
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.maxDistance = 400f;
            // The offset stays within the first 90% of the clip.
            s.time = UnityEngine.Random.Range(0f, cFire.length * 0.9f);
            s.volume = 0f;
            s.Play();
            return s;
        }

        // ----- the whistle, while the bomb falls -----
        // Its level is tracked by hand every frame while the bomb falls.

        public static AudioSource Whistle(Transform bomb)
        {
            if (!Load()) return null;
            // Flat range as in Flat, because WhistleTick applies the distance falloff itself each
            // frame.
            var s = Src(bomb, Vector3.zero, cWhistle, true, 90000f, 90001f);
            s.time = UnityEngine.Random.Range(0f, cWhistle.length * 0.9f);
            s.volume = 0f;
            s.pitch = 1f;
            // Starts fully open at 9000 Hz; WhistleTick closes it with distance.
            var lp = s.gameObject.AddComponent<AudioLowPassFilter>();
            lp.cutoffFrequency = 9000f;
            lp.lowpassResonanceQ = 1f;
            s.Play();
            return s;
        }

        // Doppler pitch from the bomb's speed toward the listener, volume rising with age
        // and speed and falling with distance, and a low pass closing with distance.
        public static void WhistleTick(AudioSource s, Vector3 pos, Vector3 vel, float age)
        {
            if (s == null) return;
            var cam = Camera.main;
            if (cam == null) return;
            // All three measures are taken against the main camera, used as the listener's
            // position.
            var dir = cam.transform.position - pos;
            float dist = dir.magnitude;
            // rad is the bomb's velocity component along the line to the camera; within 0.5 m it
            // is treated as 0.
            float rad = dist > 0.5f ? Vector3.Dot(vel, dir / dist) : 0f; // + coming at the listener
            // Example: 100 m/s toward the camera gives 343/243 ≈ 1.41. rad is clamped to ±250 and
            // the pitch to 0.6–1.8, so 250 m/s toward the camera caps at 1.8 and 250 m/s away
            // gives about 0.58, raised to 0.6.
            float pitch = Mathf.Clamp(SoundSpeed / (SoundSpeed - Mathf.Clamp(rad, -250f, 250f)), 0.6f, 1.8f);
            // The volume ramps up over the first 0.8 s and with speed up to 60 m/s, and falls to 0
            // at 1200 m. At 600 m the distance term is 0.5^2.2 ≈ 0.22.
            float vol = baseVol * Mathf.Clamp01(age / 0.8f) * Mathf.Clamp01(vel.magnitude / 60f)
                      * Mathf.Pow(Mathf.Clamp01(1f - dist / WhistleReach), 2.2f);
            // Pitch and volume ease toward their targets by a fixed fraction per call, so the
            // smoothing rate follows how often this is called.
            s.pitch = Mathf.Lerp(s.pitch, pitch, 0.15f);
            s.volume = Mathf.Lerp(s.volume, vol, 0.2f);
            var lp = s.GetComponent<AudioLowPassFilter>();
            if (lp != null)
            {
                // The cutoff target falls from 9000 Hz at the camera to 1400 Hz at 900 m and
                // beyond; at 450 m it is 5200 Hz.
                lp.cutoffFrequency = Mathf.Lerp(lp.cutoffFrequency, Mathf.Lerp(9000f, 1400f, Mathf.Clamp01(dist / 900f)), 0.2f);
            }
        }

        // Takes the whistle off the bomb into the world and lets it fade out on its own.
        public static void WhistleEnd(AudioSource s)
        {
            if (s == null) return;
            // Detached with its world position kept, so the sound outlives the bomb object.
            s.transform.SetParent(null, true);
            s.gameObject.AddComponent<MzFadeOut>();
        }

        // ----- the explosion: several sounds in one, by distance -----
        // The time the sound takes to reach the camera.
        public static float Delay(Vector3 at)
        {
            var cam = Camera.main;
            // With no camera there is no delay.
            return cam == null ? 0f : Vector3.Distance(cam.transform.position, at) / SoundSpeed;
        }

        // Plays one clip at the given time; a level above 1 is made of several overlapping copies.
        private static void One(Vector3 at, AudioClip clip, float vol, float pitch, double when, float spread, float blend)
        {
            // Levels below 0.02 play nothing, so faint layers cost no sources.
            if (vol < 0.02f) return;

            // Reads the static boost, which Boom sets before calling this, so One depends on that
            // order.
            float level = Mathf.Clamp01(vol) * boost;
            // Each copy plays at most at full volume. Example: vol 0.8 with boost 2 gives level
            // 1.6, so 2 copies at 0.8 each; level 1.0 stays 1 copy because of the −0.001.
            int copies = Mathf.Max(1, Mathf.CeilToInt(level - 0.001f));
            for (int i = 0; i < copies; i++)
            {
                var s = Flat(at, clip);
                s.pitch = pitch;
                s.volume = level / copies;
                s.spread = spread;
                s.spatialBlend = blend;
                s.reverbZoneMix = 0f;
                s.PlayScheduled(when);
                // Each copy lives until its scheduled start plus the clip's length at this pitch,
                // plus 1 s.
                UnityEngine.Object.Destroy(s.gameObject, (float)(when - AudioSettings.dspTime) + clip.length / pitch + 1f);
            }
        }

        /// <summary>
        /// Schedules up to four layered clips together, all starting when sound from the blast
        /// reaches the camera.
        /// </summary>
        public static void Boom(Vector3 at, int type)
        {
            if (!Load()) return;
            var cam = Camera.main;
            float dist = cam == null ? 0f : Vector3.Distance(cam.transform.position, at);
            var w = MzAirWeapons.Get(type);
            float reach = w == null ? 1f : w.sndReach;
            // A weapon's sndReach stretches all the distance bands; with reach 1 (or no weapon), k
            // is the plain distance in metres.
            float k = dist / reach; // the distance scaled by the bomb's reach
            float pitch = w == null ? 1f : w.sndPitch;
            // At 1000 m the sound arrives after about 2.9 s.
            float delay = dist / SoundSpeed;

            // close, medium and far clips, blended by the scaled distance
            float near = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(130f, 380f, k));
            // Example with k = 255: near is 0.5 and close is 0, so the close clip and the medium
            // clip each play at 0.5 and the far clip is silent.
            float close = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(800f, 1700f, k));
            float v1 = (1f - near);
            float v2 = near * Mathf.Sqrt(1f - close);
            // The far layer rises with close and fades out between k = 3500 and 7000.
            float v3 = Mathf.Sqrt(close) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3500f, 7000f, k)));
            // all of them falling off beyond 300
            float limit = Mathf.Min(1f, Mathf.Pow(300f / Mathf.Max(k, 1f), 0.9f));
            // limit is 1 up to k = 300 and then falls, e.g. (300/600)^0.9 ≈ 0.54 at k = 600.
            v1 *= limit; v2 *= limit; v3 *= limit;
            // The bass shock fades from full at the blast to nothing at k = 1500 (0.25 of the
            // weapon's sndFar at k = 750). Weapons without an entry use 0.8.
            float shock = Mathf.Pow(Mathf.Clamp01(1f - k / 1500f), 2f) * (w == null ? 0.8f : w.sndFar);

            // Makes up for a lowered master volume, capped at 3: volume 0.5 gives 2, and 0.2 also
            // gives 3.
            boost = Mathf.Clamp(1f / Mathf.Clamp(AudioListener.volume, 0.01f, 1f), 1f, 3f);

            // All layers share one dspTime start, so they stay in step; 0.03 s is added to the
            // travel delay.
            double when = AudioSettings.dspTime + delay + 0.03;
            One(at, cBoom, v1, pitch, when, 110f, 1f);
            One(at, cMid, v2, pitch, when, 150f, 1f);
            One(at, cFar, v3, pitch, when, 180f, 1f);
            One(at, cShock, shock, pitch, when, 180f, 0.35f);
            if (MzDbg.On)
                Log.Out("[PellavioAir] explosion sound: " + dist.ToString("F0") + " m away, arrives after " + delay.ToString("F2") + " s; levels close " + v1.ToString("F2") + ", medium " + v2.ToString("F2") + ", far " + v3.ToString("F2") + ", shock bass " + shock.ToString("F2")
                    + "; game master volume " + AudioListener.volume.ToString("F2") + ", so played x" + boost.ToString("F2"));
        }

        // The boost for the current explosion, making up for a lowered master volume.
        static float boost = 1f;

        // Fades the source on its object out quickly, then destroys the object.
        class MzFadeOut : MonoBehaviour
        {
            /// <summary>
            /// The fade lasts 0.09 s.
            /// </summary>
            const float FADE = 0.09f;

            AudioSource a;
            float v0;
            float t;
            /// <summary>
            /// AddComponent runs Awake at once, so v0 is the volume the source had when the fade
            /// was added.
            /// </summary>
            void Awake()
            {
                a = GetComponent<AudioSource>();
                v0 = a != null ? a.volume : 0f;
            }
            /// <summary>
            /// Uses unscaled time, so the fade completes even while game time is slowed or paused.
            /// The object is destroyed once the fade ends, or at once if it has no AudioSource.
            /// </summary>
            void Update()
            {
                t += Time.unscaledDeltaTime;
                if (a == null || t >= FADE)
                    Destroy(gameObject);
                else a.volume = v0 * (1f - t / FADE);
            }
        }
    }
}
