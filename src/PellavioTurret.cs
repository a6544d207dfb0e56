/*
 * Builds a turret gunner-seat configuration from one comma-separated "key:value" string, starting
 * from built-in defaults, and can load ammo-belt link paths from a file under the mod folder.
 * Parse lowercases each key, tries to read every value as a float, and sets the matching field;
 * unknown keys and unreadable numbers leave the defaults in place. After all entries are read,
 * empty AP and HE auto-selections are filled from the ammo list. EMin gives the lowest allowed
 * elevation for a yaw angle from an optional table. MzTurretMath turns a target point into yaw and
 * elevation and moves the current angles toward them at a capped rate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace BriteNor
{
    public class MzTurretCfg
    {
        public string cls, modPath, spin = "";
        public string modName = "";
        public int seat = 1, idx;
        /// <summary>
        /// Parse keeps only whole values above zero here; fractions are truncated first, so "0.5"
        /// is dropped and "2.7" becomes 2.
        /// </summary>
        public int[] gunners = new int[0];
        public string yaw = "TurretYaw", pitch = "TurretPitch", muzzle = "Muzzle", cam = "TurretCam", caseMesh = "", coaxCaseMesh = "", ejectNode = "";
        public Vector3 ejectPos = Vector3.zero, ejectDir = new Vector3(0, -0.55f, 0.84f);
        public float ejectSpeed = 4f;
        public Vector3 coaxEjectPos = Vector3.zero, coaxEjectDir = new Vector3(1, 0.3f, 0f);
        public bool coaxEject;
        public string[] sndCase = new string[0];
        public int views = 2;
        public float birdDist = 20f;
        public float emin = -10f, emax = 55f;
        public float spinRpm;
        /// <summary>
        /// Stays null unless the "dlim" entry gives at least two numbers; the entries are spaced
        /// evenly around a full 360 degrees of yaw.
        /// </summary>
        public float[] dlim;
        public float yawSpeed = 60f, pitchSpeed = 45f, rpm = 200f, range = 400f, autoRange = 120f, spread = 0.12f, dmg = 160f, blockDmg = 40f, coaxAuto;
        public Vector3 coaxPos = Vector3.zero, coaxDir = Vector3.forward;
        public string[] coaxAmmo = new string[0];
        public string coaxSnd = "", coaxSndTail = "";
        public float coaxRpm = 650f, coaxDmg = 47f, coaxBlockDmg = 8f, coaxSpread = 0.30f, coaxRange = 300f;
        public int coaxTracer = 4;
        public string autoHE = "", autoAP = "";
        public float autoTough = 700f;
        public float groupR = 4f;
        public int groupN = 3;
        public string coaxNode = "";
        public List<BeltDef> belts = new List<BeltDef>();
        public string[] ammo = new string[0];
        public string snd = "", sndTail = "", sndFar = "", sndMotor = "", sndMotorStop = "";
        public float motorVol = 0.5f;
        public bool autoEmpty, converge;
        public KeyCode autoKey = KeyCode.Z;
        /// <summary>
        /// One belt line from the belt file. It is only added to belts when it has at least two
        /// points, and Parse keeps pitch at 0.01 or more.
        /// </summary>
        public class BeltDef
        {
            public string ammo = "", mesh = "", node = "TurretYaw";
            public float scale = 1f, pitch = 0.05f;
            public Vector3[] pts = new Vector3[0];
            /// <summary>per-link unit normal, or null when the belt file gives none</summary>
            public Vector3[] nose;
        }

        /// <summary>
        /// With a 4-entry table the entries sit at yaw 0, 90, 180 and 270. Yaw -45 repeats to 315,
        /// so f = 3.5, i = 3 and fr = 0.5, and the result blends dlim[3] and dlim[0] halfway. The
        /// result is never below emin.
        /// </summary>
        public float EMin(float yawDeg)
        {
            if (dlim == null) return emin;
            float f = Mathf.Repeat(yawDeg, 360f) / 360f * dlim.Length;
            // The modulo keeps i inside the table if f rounds up to exactly the table length.
            int i = (int)f % dlim.Length; float fr = f - Mathf.Floor(f);
            return Mathf.Max(emin, Mathf.Lerp(dlim[i], dlim[(i + 1) % dlim.Length], fr));
        }
        /// <summary>
        /// The coaxial gun counts as present only when coaxammo lists at least one entry; coaxpos
        /// alone does not enable it.
        /// </summary>
        public bool HasCoax { get { return coaxAmmo.Length > 0; } }

        /// <summary>
        /// Reads lines of the form "belt=ammo;mesh;scale;pitch;node;points". Points are separated
        /// by '|', and each point may carry "&gt;nx ny nz" for a normal. Lines with fewer than six
        /// fields are skipped. Any exception is logged, and belts added before it are kept.
        /// </summary>
        static void ReadBelts(MzTurretCfg c, string file)
        {
            try
            {
                string p = Path.Combine(c.modPath, file);
                if (!File.Exists(p)) { Log.Warning("[PellavioTurret] " + c.cls + ": belt file not found: " + file); return; }
                foreach (string raw in File.ReadAllLines(p))
                {
                    string t = raw.Trim();
                    if (!t.StartsWith("belt=")) continue;
                    string[] f = t.Substring(5).Split(';');
                    if (f.Length < 6) continue;
                    var b = new BeltDef { ammo = f[0].Trim(), mesh = f[1].Trim(), node = f[4].Trim() };
                    float v;
                    if (float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) b.scale = v;
                    if (float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) b.pitch = Mathf.Max(0.01f, v);
                    var pts = new List<Vector3>(); var nose = new List<Vector3>(); bool hasNose = false;
                    foreach (string seg in f[5].Split('|'))
                    {
                        string[] pn = seg.Split('>');
                        // The NaN default marks a point that V3 could not read, so that point is
                        // skipped rather than stored as a real coordinate.
                        var p0 = V3(pn[0], new Vector3(float.NaN, 0, 0));
                        if (float.IsNaN(p0.x)) continue;
                        pts.Add(p0);
                        // nose stays the same length as pts. Points without a usable normal get
                        // forward as filler, so the index of each normal matches its point.
                        var n = pn.Length > 1 ? V3(pn[1], Vector3.zero) : Vector3.zero;
                        if (n.sqrMagnitude > 1e-6f) hasNose = true;
                        nose.Add(n.sqrMagnitude > 1e-6f ? n.normalized : Vector3.forward);
                    }
                    // If no point gives a non-zero normal, nose stays null rather than holding an
                    // all-forward array.
                    if (hasNose) b.nose = nose.ToArray();
                    if (pts.Count >= 2) { b.pts = pts.ToArray(); c.belts.Add(b); }
                }
            }
            catch (Exception e) { Log.Warning("[PellavioTurret] belt file: " + e.Message); }
        }

        /// <summary>
        /// Accepts exactly three invariant-culture numbers separated by spaces or '/'. For example,
        /// "0/1.2 -0.5" gives (0, 1.2, -0.5); anything else returns def unchanged.
        /// </summary>
        static Vector3 V3(string s, Vector3 def)
        {
            string[] p = s.Split(new[] { ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
            float x, y, z;
            if (p.Length != 3 || !float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                || !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return def;
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Entries are split on commas, so list values use spaces, '|' or ';' instead. A key
        /// repeated later overwrites the earlier value, except beltfile, which appends belts each
        /// time it appears.
        /// </summary>
        public static MzTurretCfg Parse(string cls, string v, string modPath, string modName = "")
        {
            var c = new MzTurretCfg { cls = cls, modPath = modPath, modName = modName ?? "" };
            foreach (string raw in v.Split(','))
            {
                int k = raw.IndexOf(':');
                // An entry with no colon, or one that starts with a colon, has no key and is
                // ignored.
                if (k <= 0) continue;
                string key = raw.Substring(0, k).Trim().ToLowerInvariant(), val = raw.Substring(k + 1).Trim();
                // isF is worked out for every entry; numeric cases use f only when it parsed,
                // otherwise the field keeps its previous value.
                float f; bool isF = float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
                switch (key)
                {
                    case "seat": if (isF) c.seat = (int)f; break;
                    case "gunners":
                        var gl = new List<int>();
                        foreach (string t in val.Split(' '))
                        {
                            float gi;
                            if (float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out gi) && (int)gi > 0) gl.Add((int)gi);
                        }
                        c.gunners = gl.ToArray(); break;
                    case "yaw": c.yaw = val; break;
                    case "pitch": c.pitch = val; break;
                    case "muzzle": c.muzzle = val; break;
                    case "cam": c.cam = val; break;
                    case "emin": if (isF) c.emin = f; break;
                    case "emax": if (isF) c.emax = f; break;
                    case "dlim":
                        var dl = new List<float>();
                        foreach (string t in val.Split(' '))
                        {
                            float df;
                            if (float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out df)) dl.Add(df);
                        }
                        // With fewer than two numbers, any earlier table is kept, so EMin falls
                        // back to emin if none was set.
                        if (dl.Count < 2) break;
                        c.dlim = dl.ToArray(); break;
                    case "yawspeed": if (isF) c.yawSpeed = f; break;
                    case "pitchspeed": if (isF) c.pitchSpeed = f; break;
                    case "rpm": if (isF) c.rpm = Mathf.Clamp(f, 30f, 1200f); break;
                    case "range": if (isF) c.range = f; break;
                    case "autorange": if (isF) c.autoRange = f; break;
                    case "spread": if (isF) c.spread = f; break;
                    case "dmg": if (isF) c.dmg = f; break;
                    case "blockdmg": if (isF) c.blockDmg = f; break;
                    case "ammo":
                        c.ammo = val.Split(new[] { '|', ';' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < c.ammo.Length; i++) c.ammo[i] = c.ammo[i].Trim();
                        break;
                    case "sndmotor": c.sndMotor = val; break;
                    case "sndmotorstop": c.sndMotorStop = val; break;
                    case "motorvol": if (isF) c.motorVol = Mathf.Clamp01(f); break;
                    case "snd": c.snd = val; break;
                    case "sndtail": c.sndTail = val; break;
                    case "sndfar": c.sndFar = val; break;
                    case "casemesh": c.caseMesh = val; break;
                    case "coaxcasemesh": c.coaxCaseMesh = val; break;
                    case "ejectpos": c.ejectPos = V3(val, c.ejectPos); break;
                    // When V3 fails, the current direction is kept and normalized again.
                    case "ejectdir": c.ejectDir = V3(val, c.ejectDir).normalized; break;
                    case "ejectspeed": if (isF) c.ejectSpeed = f; break;
                    // Only a coaxejectpos entry turns coaxEject on; giving coaxejectdir alone does
                    // not.
                    case "coaxejectpos": c.coaxEjectPos = V3(val, c.coaxEjectPos); c.coaxEject = true; break;
                    case "coaxejectdir": c.coaxEjectDir = V3(val, c.coaxEjectDir).normalized; break;
                    case "sndcase":
                        c.sndCase = val.Split(new[] { '|', ';' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < c.sndCase.Length; i++) c.sndCase[i] = c.sndCase[i].Trim();
                        break;
                    case "coaxpos": c.coaxPos = V3(val, c.coaxPos); break;
                    case "coaxdir": c.coaxDir = V3(val, c.coaxDir).normalized; break;
                    case "coaxammo":
                        c.coaxAmmo = val.Split(new[] { '|', ';' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < c.coaxAmmo.Length; i++) c.coaxAmmo[i] = c.coaxAmmo[i].Trim();
                        break;
                    case "coaxrpm": if (isF) c.coaxRpm = Mathf.Clamp(f, 30f, 1500f); break;
                    case "coaxdmg": if (isF) c.coaxDmg = f; break;
                    case "coaxblockdmg": if (isF) c.coaxBlockDmg = f; break;
                    case "coaxspread": if (isF) c.coaxSpread = f; break;
                    case "coaxrange": if (isF) c.coaxRange = f; break;
                    case "coaxauto": if (isF) c.coaxAuto = f; break;
                    case "coaxtracer": if (isF) c.coaxTracer = Mathf.Max(0, (int)f); break;
                    case "coaxsnd": c.coaxSnd = val; break;
                    case "coaxsndtail": c.coaxSndTail = val; break;
                    case "autohe": c.autoHE = val; break;
                    case "autoap": c.autoAP = val; break;
                    case "autotough": if (isF) c.autoTough = f; break;
                    // A bare or non-numeric value turns the flag on, while a number turns it on
                    // only if above zero. For example, "autoempty:yes" gives true and
                    // "autoempty:0" gives false.
                    case "autoempty": c.autoEmpty = !isF || f > 0f; break;
                    case "views": if (isF) c.views = Mathf.Clamp((int)f, 2, 4); break;
                    case "birddist": if (isF) c.birdDist = Mathf.Clamp(f, 6f, 80f); break;
                    case "converge": c.converge = !isF || f > 0f; break;
                    case "coaxnode": c.coaxNode = val; break;
                    case "groupr": if (isF) c.groupR = f; break;
                    case "groupn": if (isF) c.groupN = Mathf.Max(2, (int)f); break;
                    case "autokey":
                        KeyCode ak;
                        // Key names are matched to KeyCode ignoring case; an unknown name keeps Z.
                        if (Enum.TryParse(val, true, out ak)) c.autoKey = ak; break;
                    // The file is read right away, relative to modPath, which the constructor has
                    // already set.
                    case "beltfile": ReadBelts(c, val); break;
                    case "spin": c.spin = val; break;
                    case "spinrpm": if (isF) c.spinRpm = Mathf.Clamp(f, 0f, 6000f); break;
                }
            }
            // For ammo "HE|APHE|HEI-AP", "APHE" is the first entry that contains AP but not HEI,
            // so it becomes autoAP. autoHE then takes the first other entry, "HE". If no entry
            // qualifies, the field stays empty.
            if (string.IsNullOrEmpty(c.autoAP)) foreach (string a in c.ammo) if (a.IndexOf("AP", StringComparison.OrdinalIgnoreCase) >= 0 && a.IndexOf("HEI", StringComparison.OrdinalIgnoreCase) < 0) { c.autoAP = a; break; }
            if (string.IsNullOrEmpty(c.autoHE)) foreach (string a in c.ammo) if (a != c.autoAP) { c.autoHE = a; break; }
            return c;
        }
    }

    public static class MzTurretMath
    {
        /// <summary>aim params in TURRET-YAW-LOCAL space; elevation measured in pitch-pivot frame</summary>
        public static void Aim(Vector3 yawPivot, Vector3 pitchPivotInYaw, Vector3 target, out float yaw, out float elev)
        {
            // Yaw 0 points along +Z and grows toward +X; for example, d = (1, 0, 1) gives 45
            // degrees.
            Vector3 d = target - yawPivot;
            yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // Rotating by -yaw brings the target into the turret's forward plane, and subtracting
            // the pitch pivot offset measures it from where the barrel hinges.
            Vector3 loc = Quaternion.Euler(0, -yaw, 0) * d - pitchPivotInYaw;
            // The forward distance is held at 0.01 or more, so a target above or behind the pivot
            // gives close to plus or minus 90 degrees instead of flipping past vertical. For
            // example, loc = (0, 1, 1) gives 45 degrees.
            elev = Mathf.Atan2(loc.y, Mathf.Max(0.01f, loc.z)) * Mathf.Rad2Deg;
        }
        public static float Step(float cur, float want, float speed, float dt)
        {
            // DeltaAngle takes the shorter way around. From 350 toward 10 at 60 degrees per second
            // with dt 0.1, d is 20 and m is 6, so the result is 356. The result is not wrapped, so
            // starting at 5 toward 350 gives -1.
            float d = Mathf.DeltaAngle(cur, want), m = speed * dt;
            return cur + Mathf.Clamp(d, -m, m);
        }
    }
}
