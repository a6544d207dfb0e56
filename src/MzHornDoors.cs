/*
 * Lets the horn of a registered vehicle toggle a nearby door by adding a Harmony postfix to
 * Audio.Server.Play. The postfix runs only on the server, only for the vehicle's own horn sound,
 * and at most once a second per vehicle. It hands the vehicle to Horn Opens Doors' CheckDoors when
 * that mod is loaded and usable, and otherwise calls Toggle. Toggle searches a box around the
 * vehicle for the nearest owned, unpowered, lockable door and opens or shuts it, or plays the
 * locked sound when no rider is allowed through. Other loaded mods are found once by scanning
 * assemblies, and the results are cached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Audio;
using HarmonyLib;
using UnityEngine;

namespace BriteNor
{
    // ===== the horn of a registered vehicle opens or shuts the nearest locked door its riders may use =====
    public static class MzHornDoors
    {
        /// <summary>
        /// Boot runs only once, and a failed patch is not retried. The look-ups run once, and
        /// warned keeps PostPlay's error log to one line.
        /// </summary>
        static bool patched, hodLooked, warned;
        static MethodInfo hodCheck;
        static FieldInfo hodNames;
        /// <summary>
        /// Vehicle entity id mapped to the Time.time of its last handled horn.
        /// </summary>
        static readonly Dictionary<int, float> last = new Dictionary<int, float>();
        /// <summary>
        /// Counters raised only by Toggle.
        /// </summary>
        public static int Opened, Closed, LockedRefused;

        // postfix on Audio.Server.Play(entity, sound, float, bool, float), which plays the horn to everyone near it
        public static void Boot()
        {
            if (patched) return;
            patched = true;
            try
            {
                // The parameter types must match the Play overload exactly.
                MethodInfo orig = AccessTools.Method(typeof(global::Audio.Server), "Play",
                    new Type[] { typeof(Entity), typeof(string), typeof(float), typeof(bool), typeof(float) });
                // Harmony passes arguments to a postfix by parameter name, so PostPlay's
                // playOnEntity and soundGroupName must keep the names used by Play.
                new Harmony("pellavio.horndoors.Core").Patch(orig, postfix: new HarmonyMethod(typeof(MzHornDoors).GetMethod("PostPlay")));
                Log.Out("[PellavioCore] horn opens doors: on");
            }
            catch (Exception ex) { Log.Warning("[PellavioCore] horn opens doors hook not applied: " + ex.Message); }
        }

        // when Horn Opens Doors is loaded, its own CheckDoors does the doors instead of ours
        static bool Hod()
        {
            if (!hodLooked)
            {
                hodLooked = true;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = null;
                    // Some assemblies throw on GetType; those are passed over.
                    try { t = a.GetType("HornOpensDoors.HornOpensDoors", false); } catch { }
                    if (t == null) continue;
                    hodCheck = t.GetMethod("CheckDoors", BindingFlags.Static | BindingFlags.Public);
                    hodNames = t.GetField("hornClipNames", BindingFlags.Static | BindingFlags.Public);
                    if (hodCheck != null)
                    {
                        ParameterInfo[] pp = hodCheck.GetParameters();
                        // Kept only if it takes exactly one parameter that accepts an
                        // EntityVehicle, since PostPlay invokes it with the vehicle alone.
                        if (pp.Length != 1 || !pp[0].ParameterType.IsAssignableFrom(typeof(EntityVehicle))) hodCheck = null;
                    }
                    Log.Out("[PellavioCore] horn opens doors: Horn Opens Doors is installed, our horns go through it" + (hodCheck == null ? " (its CheckDoors was not found: ours is used)" : ""));
                    // Only the first assembly that declares the type is used, and the message is
                    // logged even when CheckDoors was rejected.
                    break;
                }
            }
            // Turns false for good after PostPlay clears hodCheck on a failed call.
            return hodCheck != null;
        }

        // true when the horn is in its own list of horn sounds, read each time
        public static bool HodLists(string horn)
        {
            if (hodNames == null) return false;
            // The field is read on every call. Example: "horn_a, horn_b" with horn "horn_b" gives
            // true after Trim; the comparison is exact and case-sensitive.
            string names = hodNames.GetValue(null) as string;
            if (string.IsNullOrEmpty(names)) return false;
            foreach (string n in names.Split(','))
                if (n.Trim() == horn) return true;
            return false;
        }

        // server side only, at most once a second per vehicle
        public static void PostPlay(Entity playOnEntity, string soundGroupName)
        {
            try
            {
                ConnectionManager c = SingletonMonoBehaviour<ConnectionManager>.Instance;
                // A missing ConnectionManager counts as server.
                if (c != null && c.IsClient) return;
                EntityVehicle v = playOnEntity as EntityVehicle;
                if (v == null || v.vehicle == null || v.EntityClass == null) return;
                if (!MzCoreReg.Classes.Contains(v.EntityClass.entityClassName)) return;
                string horn = v.vehicle.GetHornSoundName();
                // Play fires for every sound on the entity; only the vehicle's own horn passes.
                if (string.IsNullOrEmpty(horn) || horn != soundGroupName) return;
                float now = Time.time;
                float t;
                // Example: handled at 10.0, a second horn at 10.6 is dropped and one at 11.0 is
                // handled. The time is stored before either path runs, so a throttled horn reaches
                // neither.
                if (last.TryGetValue(v.entityId, out t) && now - t < 1f) return;
                last[v.entityId] = now;
                if (Hod())
                {
                    if (HodLists(horn)) return; // it handles this horn itself
                    // On failure the catch clears hodCheck, and the same call then falls through
                    // to Toggle.
                    try { hodCheck.Invoke(null, new object[] { v }); return; }
                    catch (Exception ex) { Log.Warning("[PellavioCore] horn opens doors: Horn Opens Doors call failed, ours used from now on: " + (ex.InnerException ?? ex).Message); hodCheck = null; }
                }
                Toggle(v);
            }
            catch (Exception ex) { if (!warned) { warned = true; Log.Warning("[PellavioCore] horn opens doors: " + ex.Message); } }
        }

        // reach of the horn: Near for a door, Far for a wide multiblock gate
        public static float Near = 8f, Far = 15f;

        // when the bunker horns mod is loaded, its bunker doors are left to it
        static bool smLooked;
        /// <summary>
        /// Stays null when the bunker mod is not loaded, so SmittyOwns then returns false for every
        /// block.
        /// </summary>
        static HashSet<string> smNames;
        static bool SmittyOwns(string block)
        {
            if (!smLooked)
            {
                smLooked = true;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.GetName().Name != "SmittysBunkerHorns") continue;
                    // The built-in names are joined by any names in the mod's own static field,
                    // all compared without regard to case; a failure reading that field leaves
                    // only the built-in names.
                    smNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        "disabled_window_1", "disabled_window_2", "disabled_window_3",
                        "hermetic_largegate", "hermetic_smallgate", "hermetic_door_3", "hermetic_door_3B", "hermetic_door_2B", "hermetic_door_4",
                    };
                    try
                    {
                        Type ht = a.GetType("SmittysBunkerHorns.HornSettings", false);
                        FieldInfo f = ht != null ? ht.GetField("SmittyDoorBlockNames", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
                        IEnumerable<string> xs = f != null ? f.GetValue(null) as IEnumerable<string> : null;
                        if (xs != null) foreach (string x in xs) smNames.Add(x);
                    }
                    catch { }
                    Log.Out("[PellavioCore] horn opens doors: Smitty's Bunker Horns is installed, its " + smNames.Count + " bunker doors are left to it");
                    break;
                }
            }
            // A null block name gives false.
            return smNames != null && block != null && smNames.Contains(block);
        }

        public static void Toggle(EntityVehicle v)
        {
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (w == null) return;
            // the ids of everyone sitting in the vehicle
            List<PlatformUserIdentifierAbs> keys = new List<PlatformUserIdentifierAbs>();
            // A rider with no persistent player data adds no id.
            PersistentPlayerList pl = GameManager.Instance.persistentPlayers;
            if (v.attachedEntities != null && pl != null)
                foreach (Entity e in v.attachedEntities)
                {
                    if (e == null) continue;
                    PersistentPlayerData pd = pl.GetPlayerDataFromEntityID(e.entityId);
                    if (pd != null && pd.PrimaryId != null) keys.Add(pd.PrimaryId);
                }
            Vector3 c = v.position;
            // With Far 15 the box is 31 by 31 blocks across and 11 high (y -4 to +6): 10,571 block
            // reads per horn.
            int r = Mathf.CeilToInt(Far);
            Vector3i search = World.worldToBlockPos(c);
            TEFeatureDoor bestDoor = null;
            TEFeatureLockable bestLock = null;
            Vector3i bestPos = Vector3i.zero;
            float best = float.MaxValue;
            for (int x = -r; x <= r; x++)
                for (int z = -r; z <= r; z++)
                    for (int y = -4; y <= 6; y++)
                    {
                        Vector3i p = new Vector3i(search.x + x, search.y + y, search.z + z);
                        BlockValue bv = w.GetBlock(p);
                        // Multiblock child cells are skipped.
                        if (bv.isair || bv.ischild) continue;
                        Block b = bv.Block;
                        if (b == null || !b.HasTileEntity) continue;
                        // Distance from the block's centre to the vehicle. Example: a block at
                        // (10,5,10) and a vehicle at (10.5,5.5,18.5) give 8.0, which is not above
                        // Near, so a normal door there is still in reach.
                        float d = Vector3.Distance(p.ToVector3() + Vector3.one * 0.5f, c);
                        // A multiblock whose footprint is 3 or more wide in x or z uses the Far
                        // reach.
                        bool wide = b.isMultiBlock && b.multiBlockPos != null && (b.multiBlockPos.dim.x >= 3 || b.multiBlockPos.dim.z >= 3);
                        // The cheap distance test runs before the tile entity lookup; a tie with
                        // the best so far keeps the earlier block.
                        if (d > (wide ? Far : Near) || d >= best) continue;
                        TileEntity te = w.GetTileEntity(p);
                        if (te == null) continue;
                        if (SmittyOwns(b.GetBlockName())) continue; // left to the bunker horns mod
                        TEFeatureDoor door;
                        if (!te.TryGetSelfOrFeature(out door) || door == null) continue;
                        // powered doors are skipped
                        TileEntityPowered pwr;
                        if (te.TryGetSelfOrFeature(out pwr) && pwr != null) continue;
                        // only doors with a lock that has an owner
                        TEFeatureLockable l;
                        if (!te.TryGetSelfOrFeature(out l) || l == null || l.GetOwner() == null) continue;
                        bestDoor = door;
                        bestLock = l;
                        bestPos = p;
                        best = d;
                    }
            if (bestDoor == null) return;
            bool allowed = false;
            // The door counts as allowed if any rider's id passes the lock's check; a vehicle with
            // no known riders is never allowed.
            foreach (PlatformUserIdentifierAbs u in keys) if (bestLock.IsUserAllowed(u)) { allowed = true; break; }
            // An unlocked door toggles for any vehicle; a locked one needs an allowed rider.
            if (bestLock.IsLocked() && !allowed)
            {
                LockedRefused++;
                Manager.BroadcastPlay(bestPos.ToVector3() + Vector3.one * 0.5f, "Misc/locked", 0f);
                return; // the sound the door makes at someone who stands at it
            }
            // Flips whatever state the door is in now.
            bool open = !bestDoor.IsOpen();
            bestDoor.SetOpen(open, true); // broadcast to the clients
            if (open) Opened++; else Closed++;
        }
    }
}
