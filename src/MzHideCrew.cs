/*
 * Hides players seated in vehicle seats listed by hidecrew lines in each loaded mod's
 * PellavioVehicle.txt by turning their renderers off in LateUpdate. The config sits in a static
 * map shared by every instance and is read on the first call to Hidden or LateUpdate. One Rider
 * record per hidden player holds the renderers it turned off. A record is restored when its player
 * leaves the listed seat, changes seat or changes vehicle.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BriteNor
{
    // ===== hides the riders of listed vehicle classes while they sit in a hidden seat =====
    public class MzHideCrew : MonoBehaviour
    {
        /// <summary>
        /// Per-player record of the vehicle and seat the hiding was done for, when the next
        /// renderer scan is due, and which renderers were turned off.
        /// </summary>
        class Rider
        {
            public EntityPlayer p;
            public EntityVehicle v;
            public int seat;
            /// <summary>
            /// Time.time of the next full scan; it starts at zero, so a new record scans on its
            /// first frame.
            /// </summary>
            public float scan;
            /// <summary>
            /// Holds only renderers that were enabled when hidden, so Restore never turns on one
            /// that was already off, and a rescan never adds the same renderer twice.
            /// </summary>
            public readonly List<Renderer> off = new List<Renderer>();
        }

        /// <summary>
        /// Key is the class name after the prefix, matched without regard to case; the value holds
        /// zero-based seats, and an empty set means every seat. A later file naming the same class
        /// replaces the earlier entry.
        /// </summary>
        static readonly Dictionary<string, HashSet<int>> cfg = new Dictionary<string, HashSet<int>>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set before the files are read, so a reading failure is not retried every frame.
        /// </summary>
        static bool read;
        readonly Dictionary<int, Rider> riders = new Dictionary<int, Rider>();

        // true when the class is listed and the seat is hidden (an empty list hides every seat)
        public static bool Hidden(EntityVehicle v, int seat)
        {
            if (!read) Read();
            if (v == null || v.EntityClass == null || seat < 0) return false;
            HashSet<int> s;
            return cfg.TryGetValue(v.EntityClass.entityClassName, out s) && (s.Count == 0 || s.Contains(seat));
        }

        // read from PellavioVehicle.txt in each loaded mod: hidecrew.<class> = all | 1 2 ...
        public static void Read()
        {
            cfg.Clear(); read = true;
            foreach (Mod m in ModManager.GetLoadedMods())
            {
                try
                {
                    if (m == null || string.IsNullOrEmpty(m.Path)) continue;
                    string f = System.IO.Path.Combine(m.Path, "PellavioVehicle.txt");
                    if (!System.IO.File.Exists(f)) continue;
                    foreach (string raw in System.IO.File.ReadAllLines(f))
                    {
                        int e = raw.IndexOf('=');
                        // Skips lines with no '=' or with '=' as their first character.
                        if (e <= 0) continue;
                        string k = raw.Substring(0, e).Trim();
                        // The prefix test is case-sensitive, unlike the class lookup.
                        if (!k.StartsWith("hidecrew.")) continue;
                        string v = raw.Substring(e + 1).Trim();
                        // Example: "hidecrew.truck = 1 3" stores {0, 2} under "truck"; "all"
                        // leaves the set empty. A value whose tokens all fail to parse, or are
                        // below 1, also leaves the set empty and so hides every seat.
                        HashSet<int> seats = new HashSet<int>();
                        if (v.ToLowerInvariant() != "all")
                            foreach (string t in v.Split(new[] { ' ', ',', '|' }, System.StringSplitOptions.RemoveEmptyEntries))
                            {
                                int n;
                                if (int.TryParse(t, out n) && n >= 1) seats.Add(n - 1); // config is 1 based
                            }
                        cfg[k.Substring("hidecrew.".Length)] = seats;
                    }
                }
                catch (System.Exception ex) { Log.Warning("[PellavioHideCrew] " + (m != null ? m.Name : "?") + ": " + ex.Message); }
            }
            if (cfg.Count > 0) Log.Out("[PellavioHideCrew] crew hidden in " + cfg.Count + " vehicle classes");
        }

        static void Restore(Rider r)
        {
            // Destroyed renderers compare equal to null in Unity and are skipped.
            foreach (Renderer ren in r.off) if (ren != null) ren.enabled = true;
            r.off.Clear();
        }

        void LateUpdate()
        {
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (w == null || w.Players == null) return;
            if (!read) Read();
            if (cfg.Count == 0) return;
            // Ids of the players hidden this frame; any rider not in it is restored below.
            HashSet<int> got = new HashSet<int>();
            foreach (EntityPlayer p in w.Players.list)
            {
                try
                {
                    if (p == null) continue;
                    EntityVehicle v = p.AttachedToEntity as EntityVehicle;
                    HashSet<int> seats;
                    if (v == null || v.EntityClass == null || !cfg.TryGetValue(v.EntityClass.entityClassName, out seats)) continue;
                    int seat = v.FindAttachSlot(p);
                    if (seat < 0 || (seats.Count > 0 && !seats.Contains(seat))) continue; // this class lets only some seats be hidden
                    got.Add(p.entityId);
                    Rider r;
                    // A change of vehicle or seat restores the old record first; the new record
                    // scans at once because its scan time is zero.
                    if (!riders.TryGetValue(p.entityId, out r) || r.v != v || r.seat != seat)
                    {
                        if (r != null) Restore(r);
                        r = new Rider { p = p, v = v, seat = seat };
                        riders[p.entityId] = r;
                    }
                    if (Time.time >= r.scan)
                    {
                        r.scan = Time.time + 1f; // new meshes after armour / skin changes
                        foreach (Renderer ren in p.GetComponentsInChildren<Renderer>(true))
                        {
                            if (ren == null || !ren.enabled) continue;
                            ren.enabled = false;
                            r.off.Add(ren);
                        }
                    }
                    else
                    {
                        // Between scans, re-hides recorded renderers that other code has turned
                        // back on.
                        foreach (Renderer ren in r.off) if (ren != null && ren.enabled) ren.enabled = false;
                    }
                }
                catch (System.Exception ex) { Log.Warning("[PellavioHideCrew] " + ex.Message); }
            }
            // Every id in got is also a key of riders, so equal counts mean nothing left; this
            // skips the list allocation on most frames.
            if (riders.Count > got.Count)
            {
                // Ids are gathered first because removing from a dictionary while enumerating it
                // throws.
                List<int> gone = new List<int>();
                foreach (KeyValuePair<int, Rider> kv in riders) if (!got.Contains(kv.Key)) gone.Add(kv.Key);
                foreach (int id in gone)
                {
                    try { Restore(riders[id]); } catch (System.Exception ex) { Log.Warning("[PellavioHideCrew] " + ex.Message); }
                    // Removal happens even when Restore threw.
                    riders.Remove(id);
                }
            }
        }
    }
}
