/*
 * Turns a comma-separated setting string into one launcher configuration, and resolves each
 * grenade item's effect settings once. Parse fills MzDischCfg from "key:value" pieces, and tube
 * positions and directions are kept in parallel lists. Now applies the turret's current yaw
 * rotation to a tube, and SideNow uses it to group tubes by side. MzGrenadeKind.Get reads item
 * properties and keeps the result in a static cache shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BriteNor
{
    // tubes:px py pz dx dy dz|..., ammo:a|b ; bundle:, turret:, alternate:, sndLaunch:, key:, typeKey:,
    // autoKey:, reload:, minRange:, maxRange:, autoRange:, autoCount:. Side = sign of pos.x (+ right / - left).
    public class MzDischCfg
    {
        public string cls, modName = "", modPath, bundle = "Resources/mz66.unity3d";
        public List<Vector3> pos = new List<Vector3>(), dir = new List<Vector3>();
        public string[] ammo = new string[0];
        public bool onTurret, alternate;
        public KeyCode key = KeyCode.G, typeKey = KeyCode.H, autoKey = KeyCode.J;
        public float reload = 20f, minRange = 8f, maxRange = 35f, autoRange = 10f;
        public int autoCount = 3;
        public string sndLaunch = "";

        public static MzDischCfg Parse(string cls, string v, string modPath, string modName)
        {
            var c = new MzDischCfg { cls = cls, modPath = modPath, modName = modName ?? "" };
            // Pieces are split on commas only, so no value can contain a comma, and a later
            // duplicate key overwrites an earlier one.
            foreach (var p in v.Split(','))
            {
                int i = p.IndexOf(':');
                // A piece with no colon, or with a colon as its first character, has no key and is
                // ignored.
                if (i <= 0) continue;
                string k = p.Substring(0, i).Trim().ToLowerInvariant(), x = p.Substring(i + 1).Trim();
                float num;
                // The number is parsed once for every key with the invariant culture, so "0.5"
                // parses on any system locale; only numeric keys use it.
                bool isNum = float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out num);
                switch (k)
                {
                    case "tubes":
                        foreach (var t in x.Split('|'))
                        {
                            var f = t.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // A tube needs exactly six space-separated numbers. If any field fails
                            // to parse, the whole tube is dropped, so pos and dir always stay the
                            // same length.
                            if (f.Length != 6) continue;
                            float[] n = new float[6]; bool ok = true;
                            for (int a = 0; a < 6; a++) ok &= float.TryParse(f[a], NumberStyles.Float, CultureInfo.InvariantCulture, out n[a]);
                            if (ok) { c.pos.Add(new Vector3(n[0], n[1], n[2])); c.dir.Add(new Vector3(n[3], n[4], n[5]).normalized); }
                        }
                        break;
                    // Ammo names may be separated by "|" or ";", and empty names between
                    // separators are discarded.
                    case "ammo": c.ammo = x.Split(new[] { '|', ';' }, StringSplitOptions.RemoveEmptyEntries); for (int a = 0; a < c.ammo.Length; a++) c.ammo[a] = c.ammo[a].Trim(); break;
                    case "bundle": c.bundle = x; break;
                    // Any non-numeric value such as "yes" enables this, and so does an empty
                    // value. A number enables it only above zero: "turret:0" gives false and
                    // "turret:1" gives true.
                    case "turret": c.onTurret = !isNum || num > 0; break;
                    case "alternate": c.alternate = !isNum || num > 0; break;
                    case "sndlaunch": c.sndLaunch = x; break;
                    // Names match KeyCode members without regard to case; an unknown name leaves
                    // the default key unchanged.
                    case "key": { KeyCode kk; if (Enum.TryParse(x, true, out kk)) c.key = kk; break; }
                    case "typekey": { KeyCode kk; if (Enum.TryParse(x, true, out kk)) c.typeKey = kk; break; }
                    case "autokey": { KeyCode kk; if (Enum.TryParse(x, true, out kk)) c.autoKey = kk; break; }
                    // Reload is clamped to at least one second, so "reload:0" becomes 1.
                    case "reload": if (isNum) c.reload = Mathf.Max(1f, num); break;
                    case "minrange": if (isNum) c.minRange = num; break;
                    case "maxrange": if (isNum) c.maxRange = num; break;
                    case "autorange": if (isNum) c.autoRange = num; break;
                    // The value is truncated and then clamped, so "2.7" gives 2 and "0" gives 1.
                    case "autocount": if (isNum) c.autoCount = Mathf.Max(1, (int)num); break;
                }
            }
            return c;
        }

        /// <summary>
        /// Side 1 collects tubes with x above zero. Side 0 collects all the others, including tubes
        /// exactly on the centreline.
        /// </summary>
        public List<int> Side(int side)
        {
            var r = new List<int>();
            for (int i = 0; i < pos.Count; i++) if ((pos[i].x > 0 ? 1 : 0) == side) r.Add(i);
            return r;
        }

        // pose of tube i in M's local space at THIS moment (rotated by the yaw frame when on the turret)
        public void Now(EntityVehicle v, Transform M, int i, out Vector3 p, out Vector3 d)
        {
            p = pos[i]; d = dir[i];
            Vector3 pv, ax; float ang;
            // The rotation is applied only when the tube is on the turret, a yaw frame is
            // reported, and the angle exceeds 0.01 degrees; otherwise the stored pose is returned.
            if (onTurret && MzTurret.YawFrame(v, out pv, out ax, out ang) && Mathf.Abs(ang) > 0.01f)
            {
                // The pivot and axis are brought into M's local space so the rotation acts in the
                // same frame as the stored positions.
                Vector3 piv = M.InverseTransformPoint(pv);
                Vector3 axL = M.InverseTransformDirection(ax).normalized;
                Quaternion q = Quaternion.AngleAxis(ang, axL);
                // The position is rotated about the pivot, while the direction is only rotated.
                p = piv + q * (p - piv); d = q * d;
            }
        }

        // side by CURRENT geometry, not spawn positions. Effective side = aimed direction when it points
        // off the vehicle axis, otherwise the tube position. Returns tube indices per side.
        public List<int> SideNow(EntityVehicle v, Transform M, int side)
        {
            var r = new List<int>();
            for (int i = 0; i < pos.Count; i++)
            {
                Vector3 p, d; Now(v, M, i, out p, out d);
                // A tube at p.x = -1 aimed along d = (0.7, 0.7, 0) counts as right, because d.x
                // exceeds 0.05.
                float eff = Mathf.Abs(d.x) > 0.05f ? d.x : p.x;
                if ((eff > 0f ? 1 : 0) == side) r.Add(i);
            }
            return r;
        }
    }

    // grenade item metadata: Properties keys MzGrenade, MzGrenadeMesh, MzSndBurst, MzSndLoop,
    // MzStunBuff, MzKnockBuff, MzRadius, MzDuration, MzKnockRadius, MzFireSpots
    public class MzGrenadeKind
    {
        public string item, kind = "smoke", label, mesh = "", sndBurst = "", sndLoop = "";
        public string stunBuff = "buffInjuryStunned03", knockBuff = "buffInjuryKnockdown01";
        public float radius = 8f, duration = 25f, knockRadius = 6f;
        public int fireSpots = 3;
        public ItemValue iv;
        public ItemClass ic;
        /// <summary>
        /// The cache is static and keyed by item name. Entries that failed lookup are cached too,
        /// so a missing item is never retried.
        /// </summary>
        static readonly Dictionary<string, MzGrenadeKind> cache = new Dictionary<string, MzGrenadeKind>();
        public static MzGrenadeKind Get(string item)
        {
            // Null or empty names return null and are not cached.
            if (string.IsNullOrEmpty(item)) return null;
            MzGrenadeKind g; if (cache.TryGetValue(item, out g)) return g;
            g = new MzGrenadeKind { item = item, label = item };
            try
            {
                g.iv = ItemClass.GetItem(item, false);
                g.ic = g.iv != null ? g.iv.ItemClass : null;
                if (g.ic != null)
                {
                    try { g.label = g.ic.GetLocalizedItemName(); } catch { }
                    var pr = g.ic.Properties != null ? g.ic.Properties.Values : null;
                    // The S and F helpers return the default whenever there are no properties, the
                    // key is absent, or the number does not parse.
                    Func<string, string, string> S = (k, d) => pr != null && pr.ContainsKey(k) ? pr[k] : d;
                    Func<string, float, float> F = (k, d) => { float f; return pr != null && pr.ContainsKey(k) && float.TryParse(pr[k], NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : d; };
                    g.kind = S("MzGrenade", "smoke").ToLowerInvariant();
                    g.mesh = S("MzGrenadeMesh", "");
                    g.sndBurst = S("MzSndBurst", "");
                    g.sndLoop = S("MzSndLoop", "");
                    g.stunBuff = S("MzStunBuff", g.stunBuff);
                    g.knockBuff = S("MzKnockBuff", g.knockBuff);
                    g.radius = F("MzRadius", g.radius);
                    g.duration = F("MzDuration", g.duration);
                    g.knockRadius = F("MzKnockRadius", g.knockRadius);
                    // The float is truncated, so "3.9" yields 3 spots.
                    g.fireSpots = (int)F("MzFireSpots", g.fireSpots);
                }
            }
            catch (Exception e) { Log.Warning("[PellavioDischarger] item " + item + ": " + e.Message); }
            cache[item] = g; return g;
        }
    }
}
