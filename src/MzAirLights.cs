/*
 * Builds and drives the outside lights of one plane. Lamps are parsed from a text spec into child
 * objects grouped as navigation, strobe, beacon and landing, and every group starts switched off.
 * Tick must be called regularly: it switches whole groups by engine state, flash timing and gear
 * position. Every two seconds it also scales each lamp made by Lamp to a fifth in daylight. The
 * lamp list and its timer are static, so one plane's Tick dims the lamps of every plane. Dispose
 * destroys the whole tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BriteNor
{
    // Navigation and cockpit lamps while the engine runs, the strobes,
    // the beacon, and the landing light while the gear is down
    public class MzAirLights
    {
        // the F-117 set: red port, green starboard, cockpit, two strobes,
        // landing light
        const string F117 =
            "r -6.55 2.17 -7.30; g 6.55 2.17 -7.30; c 0 3.15 5.2; "
            + "s -1.58 4.50 -9.96; s 1.58 4.50 -9.96; l 0 1.80 5.4; k 1";
        /// <summary>
        /// The plane whose engine and gear drive the lights. It may be null, in which case every
        /// group stays off.
        /// </summary>
        readonly EntityMzPlane f;
        /// <summary>
        /// Parent of the four group objects, attached to the body in local space. Where walks it
        /// and Dispose destroys it.
        /// </summary>
        readonly GameObject root;
        readonly GameObject nav;
        readonly GameObject strobe;
        readonly GameObject beacon;
        readonly GameObject land;
        /// <summary>
        /// Last state given to each group, so SetActive is called only when that state changes.
        /// </summary>
        bool navOn;
        bool strobeOn;
        bool beaconOn;
        bool landOn;
        // the set in use (F-117 by default; a lightSpec prop on the
        // aircraft describes any other, parsed with the invariant
        // culture): "r x y z" red, "g" green, "w" white, "s" strobe,
        // "b" beacon, "c" cockpit, "l" landing, "k" overall intensity
        public readonly int count;
        /// <summary>
        /// Shared by every instance: the time after which the next dimming check may run.
        /// </summary>
        static float lampNext;
        /// <summary>
        /// Reads the plane's lightSpec, or the F-117 set when there is no plane or the spec is
        /// empty, into a list of key and position pairs. It then builds one lamp for each known
        /// key. Segments with fewer than two tokens or an unreadable number are skipped. A k
        /// segment sets the intensity factor, clamped to 0.4..3, and applies to every lamp wherever
        /// it appears. Only the key's first character counts, so "red 1 2 3" is taken as r.
        /// </summary>
        public MzAirLights(EntityMzPlane jet, Transform body)
        {
            f = jet;
            root = new GameObject("MzAirLights");
            root.transform.SetParent(body, false);
            nav = Group("Nav");
            strobe = Group("Strobe");
            beacon = Group("Beacon");
            land = Group("Landing");
            string spec = jet != null && !string.IsNullOrEmpty(jet.lightSpec) ? jet.lightSpec : F117;
            float k = 1f;
            List<KeyValuePair<char, Vector3>> list = new List<KeyValuePair<char, Vector3>>();
            foreach (string seg in spec.Split(';'))
            {
                string[] t = seg.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length < 2)
                {
                    continue;
                }
                float v0;
                if (!float.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v0))
                {
                    continue;
                }
                if (t[0] == "k")
                {
                    k = Mathf.Clamp(v0, 0.4f, 3f);
                    continue;
                }
                // Every lamp needs a key and three coordinates; any further tokens are ignored.
                if (t.Length < 4)
                {
                    continue;
                }
                float v1;
                float v2;
                if (float.TryParse(t[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v1)
                    && float.TryParse(t[3], NumberStyles.Float, CultureInfo.InvariantCulture, out v2))
                {
                    // Example: "s -1.58 4.50 -9.96" adds ('s', (-1.58, 4.50, -9.96)), in the
                    // body's local space.
                    list.Add(new KeyValuePair<char, Vector3>(t[0][0], new Vector3(v0, v1, v2)));
                }
            }
            // n numbers the lamps in list order and is taken back for unknown keys, so count is
            // the number actually built. The default set gives NavL1, NavR2, Cockpit3, Strobe4,
            // Strobe5 and Land6, for a count of 6.
            int n = 0;
            foreach (var pr in list)
            {
                n++;
                switch (pr.Key)
                {
                    // k scales the range only. The intensity passed in is the full value kept for
                    // dimming, and k also widens the glowing dot.
                    case 'r': Lamp(nav, "NavL" + n, pr.Value, new Color(1f, 0.08f, 0.05f), 3f * k, 1.6f, k); break;
                    case 'g': Lamp(nav, "NavR" + n, pr.Value, new Color(0.1f, 1f, 0.25f), 3f * k, 1.6f, k); break;
                    case 'w': Lamp(nav, "Tail" + n, pr.Value, Color.white, 3f * k, 1.4f, k); break;
                    case 's': Lamp(strobe, "Strobe" + n, pr.Value, Color.white, 6f * k, 3f, k); break;
                    case 'b': Lamp(beacon, "Beacon" + n, pr.Value, new Color(1f, 0.05f, 0.03f), 3f * k, 1.5f, k); break;
                    // Cockpit and landing lights are built here rather than by Lamp. They get no
                    // dot, ignore k and are left out of the dimming list. The cockpit light sits
                    // in the nav group, so it follows the engine.
                    case 'c':
                        GameObject cok = new GameObject("Cockpit" + n);
                        cok.transform.SetParent(nav.transform, false);
                        cok.transform.localPosition = pr.Value;
                        Light cl = cok.AddComponent<Light>();
                        cl.type = LightType.Point;
                        cl.range = 1.4f;
                        cl.intensity = 0.5f;
                        cl.color = new Color(0.55f, 1f, 0.6f);
                        cl.shadows = LightShadows.None;
                        break;
                    case 'l':
                        GameObject lg = new GameObject("Land" + n);
                        lg.transform.SetParent(land.transform, false);
                        lg.transform.localPosition = pr.Value;
                        // Turns the spot 6 degrees about its local x axis, pitching the beam down
                        // from straight ahead.
                        lg.transform.localRotation = Quaternion.Euler(6f, 0f, 0f);
                        Light dl = lg.AddComponent<Light>();
                        dl.type = LightType.Spot;
                        dl.range = 150f;
                        dl.spotAngle = 35f;
                        dl.intensity = 3f;
                        dl.color = new Color(1f, 0.97f, 0.9f);
                        dl.shadows = LightShadows.None;
                        break;
                    default:
                        n--;
                        break;
                }
            }
            count = n;
            // Every group starts off, and Tick turns groups on once the engine runs.
            nav.SetActive(false);
            strobe.SetActive(false);
            beacon.SetActive(false);
            land.SetActive(false);
        }

        GameObject Group(string name)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(root.transform, false);
            return g;
        }
        /// <summary>
        /// Lists each lamp's name and local position, two levels below root, for checking a spec.
        /// The dots under the lamps are not included.
        /// </summary>
        public string Where()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Transform t in root.transform)
            {
                foreach (Transform c in t)
                {
                    sb.Append(c.name + " " + c.localPosition.ToString("F2") + " ");
                }
            }
            return sb.ToString();
        }
        // every lamp with its full intensity, dimmed together in daylight
        static readonly List<KeyValuePair<Light, float>> lamps =
            new List<KeyValuePair<Light, float>>();
        /// <summary>
        /// The dimming factor last applied. Its start value of -1 matches neither 1 nor 0.2, so the
        /// first check always rescales.
        /// </summary>
        static float lampK = -1f;

        // the lamp: a point light plus a small glowing dot
        static void Lamp(GameObject parent, string name, Vector3 at, Color c,
            float range, float intensity, float k)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            Light li = go.AddComponent<Light>();
            li.type = LightType.Point;
            li.range = range;
            li.intensity = intensity;
            li.color = c;
            li.shadows = LightShadows.None;
            // Keeps the full intensity so that Tick can rescale from it. The dot below is added
            // only when MzAirPlanes.LineMat returns a material.
            lamps.Add(new KeyValuePair<Light, float>(li, intensity));
            if (MzAirPlanes.LineMat() == null)
            {
                return;
            }
            // The dot is a short two-point line along local z, 0.12 long, with rounded caps. Its
            // width grows with the square root of k, so k = 2.25 gives 0.33.
            LineRenderer lr = MzAirPlanes.Lr(go, "Dot", c, 2);
            lr.useWorldSpace = false;
            lr.SetPosition(0, new Vector3(0f, 0f, -0.06f));
            lr.SetPosition(1, new Vector3(0f, 0f, 0.06f));
            lr.startWidth = lr.endWidth = 0.22f * Mathf.Sqrt(k);
            lr.numCapVertices = 6;
        }

        /// <summary>
        /// Group switching runs on every call, while the dimming check runs at most once every two
        /// seconds across all planes.
        /// </summary>
        public void Tick()
        {
            if (root == null)
            {
                return;
            }
            bool eng = f != null && f.IsEngineRunning;
            if (Time.time >= lampNext)
            {
                lampNext = Time.time + 2f;
                World w = GameManager.Instance != null ? GameManager.Instance.World : null;
                // lamps dim to a fifth in daylight
                float kk = w != null && w.IsDaytime() ? 0.2f : 1f;
                // Rescales when day turns to night or back, or when the newest lamp does not match
                // the current factor, as with a plane built since the last pass. Example: in
                // daylight a nav lamp of 1.6 is set to 0.32, and a new lamp still at 1.6 triggers
                // a full rescale. Lamps whose objects were destroyed compare equal to null and are
                // removed. The loop walks backwards so removals keep the indices valid.
                if (kk != lampK || (lamps.Count > 0 && lamps[lamps.Count - 1].Key != null
                    && Mathf.Abs(lamps[lamps.Count - 1].Key.intensity
                        - lamps[lamps.Count - 1].Value * kk) > 0.001f))
                {
                    lampK = kk;
                    for (int i = lamps.Count - 1; i >= 0; i--)
                    {
                        if (lamps[i].Key == null)
                        {
                            lamps.RemoveAt(i);
                            continue;
                        }
                        lamps[i].Key.intensity = lamps[i].Value * kk;
                    }
                }
            }
            // flashing strobes while the engine runs
            const float strobeT = 1.2f;
            // The period is 1.2 s, lit for its first 0.08 s. At Time.time 2.45 the phase is 0.05,
            // so the strobes are on.
            bool st = eng && Mathf.Repeat(Time.time, strobeT) < 0.08f;
            // anti-collision beacon: one flash per second
            bool bc = eng && Mathf.Repeat(Time.time + 0.5f, 1f) < 0.15f;
            // landing light only with the engine running and the gear down
            bool lg = eng && f.gearT < 0.05f;
            if (eng != navOn)
            {
                navOn = eng;
                nav.SetActive(eng);
            }
            if (st != strobeOn)
            {
                strobeOn = st;
                strobe.SetActive(st);
            }
            if (bc != beaconOn)
            {
                beaconOn = bc;
                beacon.SetActive(bc);
            }
            if (lg != landOn)
            {
                landOn = lg;
                land.SetActive(lg);
            }
        }
        /// <summary>
        /// Destroying root removes every lamp. Their entries in the shared list then compare equal
        /// to null and are dropped on a later rescale pass.
        /// </summary>
        public void Dispose()
        {
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }
        }
    }
}
