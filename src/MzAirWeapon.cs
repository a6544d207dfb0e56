/*
 * Keeps a registry of aircraft weapons keyed by numeric id. The static constructor adds two bombs,
 * and LoadText merges or creates entries from mods' text files, which LoadAll reads for every
 * loaded mod. Add keeps Order in first-insertion order, while a later Add with the same id
 * replaces the stored object. Each weapon loads its model and its shot model from the Core's asset
 * bundle on first request and caches the result. FromYaw maps a yaw value back to a weapon id
 * through each entry's markYaw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BriteNor {
    public class MzAirWeapon {
        public int id;
        public string item;
        public string name;
        public string prefab;
        public float penetrate;
        public float craterDeep;
        public float launch;
        public float motor = 0f;
        public float drag = 0.02f;
        public float burn = 0f;
        public bool heat = false;
        public string kind = "bomb";
        public bool laser = true;
        public float seeker = 70f;
        public float turn = 20f;
        public float hang;
        public float fx = 1.0f;
        public float crater = 8.8f;
        public float sndReach = 1.0f;
        public float sndPitch = 1.0f;
        public float sndFar = 0.8f;
        public float gravity = 1f;
        public float lockRange = 1500f;
        public float lockCone = 25f;
        public float fuze = 3f;
        public int perLoad = 1;
        public float life = 40f;
        public float loadScale = 1f;
        public float rpm = 0f;
        public int per = 1;
        public float aimCone = 60f;
        public float spread = 0.25f;
        public float range = 1800f;
        public string shot = "";
        public float dmg = 40f;
        public float blockDmg = 10f;
        public string snd = "";
        public bool groundOk = false;
        public bool tracer = false;
        public bool gun = false;
        public bool aim = false;
        public float markYaw;
        GameObject shotShape;
        bool shotLooked;
        /// <summary>
        /// Loads a GameObject by asset name from the Core's mzair.unity3d bundle. A missing asset
        /// only logs a warning, with why naming the weapon, and returns null.
        /// </summary>
        static GameObject Load(string url, string why) {
            GameObject o = DataLoader.LoadAsset<GameObject>("#@modfolder(BriteNor):Resources/mzair.unity3d?" + url, false);
            if (o == null) {
                Log.Warning("[PellavioAir] shape " + url + " for " + why + " not found in the Core's air bundle");
            }
            return o;
        }
        public GameObject ShotShape() {
            // An empty shot name means there is no shot model, and the bundle is never touched.
            if (shot.Length == 0) {
                return null;
            }
            if (shotLooked) {
                return shotShape;
            }
            // The flag is set before loading, so a missing asset is tried and warned about once,
            // and later calls return the cached null.
            shotLooked = true;
            shotShape = Load(shot, name);
            return shotShape;
        }
        GameObject shape;
        bool looked;
        public GameObject Shape() {
            if (looked) {
                return shape;
            }
            // Same one-time lookup as ShotShape, but for prefab, and without the empty-name check.
            looked = true;
            shape = Load(prefab, name);
            return shape;
        }
    }
    public static class MzAirWeapons {
        static Dictionary<int, MzAirWeapon> all = new Dictionary<int, MzAirWeapon>();
        public static readonly List<int> Order = new List<int>();
        /// <summary>
        /// A new id is appended to Order. An existing id keeps its place in Order while its entry
        /// is replaced.
        /// </summary>
        public static void Add(MzAirWeapon w) {
            if (!all.ContainsKey(w.id)) {
                Order.Add(w.id);
            }
            all[w.id] = w;
        }
        /// <summary>
        /// Built-in entries use a markYaw of 117 plus id/100, the same value LoadText derives when
        /// none is given: id 27 gives 117.27.
        /// </summary>
        static MzAirWeapons() {
            Add(new MzAirWeapon {
                id = 12,
                item = "mzF117GBU12",
                name = "GBU-12",
                prefab = "mzF117GBU12",
                hang = 0.167f,
                markYaw = 117.12f
            });
            Add(new MzAirWeapon {
                id = 27,
                item = "mzF117GBU27",
                name = "GBU-27",
                prefab = "mzF117GBU27",
                hang = 0.215f,
                penetrate = 1.8f,
                fx = 1.6f,
                crater = 12.5f,
                craterDeep = 1.8f,
                sndReach = 1.25f,
                sndPitch = 0.86f,
                sndFar = 1.0f,
                markYaw = 117.27f
            });
        }
        public static MzAirWeapon Get(int id) {
            MzAirWeapon w;
            return all.TryGetValue(id, out w) ? w : null;
        }
        public static bool Has(int id) {
            return all.ContainsKey(id);
        }
        public static string ItemOf(int id) {
            MzAirWeapon w = Get(id);
            return w == null ? "" : w.item;
        }
        public static string NameOf(int id) {
            MzAirWeapon w = Get(id);
            return w == null ? "weapon " + id : w.name;
        }
        public static void LoadText(string path) {
            try {
                if (!File.Exists(path)) {
                    return;
                }
                foreach (string line in File.ReadAllLines(path)) {
                    string t = line.Trim();
                    if (!t.StartsWith("airweapon.")) {
                        continue;
                    }
                    // Lines look like airweapon.<id>=key:value;key:value. Substring(10) skips the
                    // 10 characters of airweapon., so 'airweapon.40=dmg:60' yields id 40. A line
                    // with no = or a non-numeric id is skipped.
                    int eq = t.IndexOf('=');
                    int id;
                    if (eq < 0 || !int.TryParse(t.Substring(10, eq - 10), out id)) {
                        continue;
                    }
                    // An existing entry is edited in place, so a later file only overrides the
                    // keys it names. An unknown id starts as a blank weapon named 'weapon <id>'.
                    MzAirWeapon w = Get(id);
                    if (w == null) {
                        w = new MzAirWeapon {
                            id = id,
                            name = "weapon " + id,
                            item = "",
                            prefab = ""
                        };
                    }
                    MzAirWeapon wq = w;
                    foreach (string pair in t.Substring(eq + 1).Split(';')) {
                        int c = pair.IndexOf(':');
                        if (c < 0) {
                            continue;
                        }
                        string k = pair.Substring(0, c).Trim();
                        string v = pair.Substring(c + 1).Trim();
                        // Keys are matched to public field names by exact, case-sensitive
                        // reflection lookup. Bools are true only for 'true' or '1'. A bad int
                        // throws, and the outer catch then ends the whole file, leaving earlier
                        // lines already applied.
                        System.Reflection.FieldInfo f = typeof(MzAirWeapon).GetField(k);
                        if (f == null) {
                            Log.Warning("[PellavioAir] " + path + ": unknown weapon key '" + k + "'");
                        } else if (f.FieldType == typeof(string)) {
                            f.SetValue(wq, v);
                        } else if (f.FieldType == typeof(bool)) {
                            f.SetValue(wq, v == "true" || v == "1");
                        } else if (f.FieldType == typeof(int)) {
                            f.SetValue(wq, int.Parse(v));
                        } else if (f.FieldType == typeof(float)) {
                            f.SetValue(wq, StringParsers.ParseFloat(v));
                        }
                    }
                    // Example: id 40 with no markYaw given gets 117.40.
                    if (wq.markYaw == 0f) {
                        wq.markYaw = 117f + id * 0.01f;
                    }
                    Add(wq);
                }
            } catch (Exception e) {
                Log.Warning("[PellavioAir] weapon list " + path + ": " + e.Message);
            }
        }
        /// <summary>
        /// Reads Config/PellavioAir.txt and then PellavioVehicle.txt in each mod folder, in the mod
        /// manager's order, so a later mod's keys win. It then logs every id in Order with its
        /// name.
        /// </summary>
        public static void LoadAll() {
            foreach (Mod m in ModManager.GetLoadedMods()) {
                if (m == null || string.IsNullOrEmpty(m.Path)) {
                    continue;
                }
                LoadText(Path.Combine(Path.Combine(m.Path, "Config"), "PellavioAir.txt"));
                LoadText(Path.Combine(m.Path, "PellavioVehicle.txt"));
            }
            Log.Out("[PellavioAir] weapon library: " + string.Join(", ", Order.ConvertAll(i => i + " " + NameOf(i)).ToArray()));
        }
        /// <summary>
        /// Returns the entry whose markYaw is nearest to yaw and within 0.03 of it, or 0 when
        /// there is none.
        /// </summary>
        public static int FromYaw(float yaw) {
            int best = 0;
            float bestD = 0.030f;
            foreach (var w in all.Values) {
                float d = Mathf.Abs(yaw - w.markYaw);
                if (d < bestD) {
                    bestD = d;
                    best = w.id;
                }
            }
            return best;
        }
    }
}
