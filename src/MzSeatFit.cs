/*
 * In LateUpdate, after animation has posed the bones, checks every player attached to a vehicle
 * whose class is switched on in the mods' settings files, then moves that rider's hips and re-aims
 * both legs. When a rider is first seen in a seat, it finds the bones, works out which quarter
 * turn the rider faces in the vehicle, and queues a worker-thread build of a surface grid from the
 * vehicle's readable meshes. Riders of the same vehicle who face the same way share one grid. Once
 * the grid is ready and the rider has sat for 0.4 s, Measure bakes the rider's body once, plans a
 * hip shift and two ankle targets, and logs one line. Every later frame reapplies that shift and a
 * two-bone leg solve; an exception stops the work for that rider and seat only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;

namespace BriteNor
{
    // Fits a seated rider's hips and legs to the vehicle's own seat, backrest and floor.
    // Enabled per vehicle class with seatfit.<class>=on in PellavioVehicle.txt.
    [DefaultExecutionOrder(-200)]
    public class MzSeatFit : MonoBehaviour
    {
        /// <summary>
        /// Set as soon as Read starts. LateUpdate calls Read only while this is false, so the files
        /// are read once unless Read is called again.
        /// </summary>
        static bool read;
        /// <summary>
        /// Vehicle class names switched on, compared without regard to case. A class stays on if
        /// any mod enables it.
        /// </summary>
        static readonly HashSet<string> cfg = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Upward reach per vehicle class, one value per seat, each clamped to 0..0.25 m. If
        /// several mods set the same class, the last one read wins.
        /// </summary>
        static readonly Dictionary<string, float[]> upCfg = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);

        public static void Read()
        {
            // read is set before any file is opened, so a mod whose file throws is logged once
            // rather than retried every frame.
            cfg.Clear(); upCfg.Clear(); read = true;
            foreach (Mod m in ModManager.GetLoadedMods())
            {
                try
                {
                    if (m == null || string.IsNullOrEmpty(m.Path)) continue;
                    // Each loaded mod may carry its own settings file in its folder; mods without
                    // one are skipped.
                    string f = Path.Combine(m.Path, "PellavioVehicle.txt");
                    if (!File.Exists(f)) continue;
                    foreach (string ln in File.ReadAllLines(f))
                    {
                        int e = ln.IndexOf('=');
                        // Skips lines with no '=' and lines that start with '=' (empty key).
                        if (e <= 0) continue;
                        string k = ln.Substring(0, e).Trim();
                        // Only the value "on", in any case, enables a class; Substring(8) removes
                        // the 8-character "seatfit." prefix to leave the class name.
                        if (k.StartsWith("seatfit.") && ln.Substring(e + 1).Trim().ToLowerInvariant() == "on")
                            cfg.Add(k.Substring(8));
                        if (!k.StartsWith("seatfitup.")) continue;
                        // One value per seat, separated by '|'. For example "0.1|0.3" becomes
                        // [0.1, 0.25] after the clamp, while "0.1|x" is dropped whole because one
                        // part fails to parse.
                        var parts = ln.Substring(e + 1).Split('|');
                        float[] ups = new float[parts.Length]; bool ok = true;
                        for (int i = 0; i < parts.Length; i++)
                        {
                            float v;
                            if (float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                                ups[i] = Mathf.Clamp(v, 0f, 0.25f);
                            else ok = false;
                        }
                        // Substring(10) removes the 10-character "seatfitup." prefix.
                        if (ok) upCfg[k.Substring(10)] = ups;
                    }
                }
                catch (Exception x) { Log.Warning("[PellavioSeatFit] " + (m != null ? m.Name : "?") + ": " + x.Message); }
            }
            if (cfg.Count > 0) Log.Out("[PellavioSeatFit] seat fit for " + cfg.Count + " vehicle classes");
        }

        /// <summary>
        /// Depth-first, pre-order search that checks the node itself before its children and
        /// returns the first transform with that exact name, or null.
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

        void LateUpdate()
        {
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (w == null || w.Players == null) return;
            // Settings are read lazily, on the first frame that has a world with a player list.
            if (!read) Read();
            if (cfg.Count == 0) return;
            // Entity ids of riders handled this frame, used afterwards to drop riders who have
            // left.
            HashSet<int> seen = new HashSet<int>();
            foreach (EntityPlayer p in w.Players.list)
            {
                if (p == null) continue;
                EntityVehicle v = p.AttachedToEntity as EntityVehicle;
                if (v == null || v.EntityClass == null || !cfg.Contains(v.EntityClass.entityClassName)) continue;
                int seat = v.FindAttachSlot(p);
                // A negative slot means the vehicle does not list this player in any seat.
                if (seat < 0) continue;
                seen.Add(p.entityId);
                Rider r;
                // A new Rider is made whenever the player changes vehicle or seat. This restarts
                // bone lookup, the 0.4 s wait and the measurement, and clears a failed flag.
                if (!riders.TryGetValue(p.entityId, out r) || r.v != v || r.seat != seat)
                {
                    r = new Rider { p = p, v = v, seat = seat, since = Time.time };
                    riders[p.entityId] = r;
                }
                // A failed rider is left to the game's own pose until it changes vehicle or seat,
                // or leaves and comes back.
                if (r.failed) continue;
                try { Step(r); }
                catch (Exception x)
                {
                    // Marking the rider failed means a throwing Step is logged once per seat, not
                    // every frame; seat + 1 is the 1-based seat number shown in the log.
                    r.failed = true;
                    Log.Warning("[PellavioSeatFit] " + v.EntityClass.entityClassName + " seat " + (seat + 1) + ": " + x.Message);
                }
            }
            // Every seen id is in riders, so a larger count means someone has left; only then is
            // the stale-entry sweep done.
            if (riders.Count > seen.Count)
            {
                List<int> gone = new List<int>();
                foreach (int id in riders.Keys) if (!seen.Contains(id)) gone.Add(id);
                foreach (int id in gone) riders.Remove(id);
            }
        }

        void Step(Rider r)
        {
            if (r.M == null)
            {
                // M is the vehicle child named "M" if there is one, otherwise the vehicle root;
                // its local frame is the base of the seat frame.
                r.M = r.v.transform.Find("M") ?? r.v.transform;
                r.hips = Find(r.p.transform, "Hips");
                r.L = MakeLeg(r.p.transform, "Left", -1f);
                r.R = MakeLeg(r.p.transform, "Right", 1f);
                // The hips and both legs (upper leg, leg and foot) are required; without them the
                // rider is marked failed for this seat.
                if (r.hips == null || r.L == null || r.R == null)
                {
                    r.failed = true;
                    Log.Out("[PellavioSeatFit] leg bones not found, the game's pose is kept");
                    return;
                }
            }
            if (!r.measured)
            {
                // The rider's forward direction expressed in M's local frame, taken from the model
                // transform when there is one.
                Vector3 f = r.M.InverseTransformDirection((r.p.ModelTransform != null ? r.p.ModelTransform : r.p.transform).forward);
                // The heading is rounded to the nearest multiple of 90° and wrapped to 0..3. For
                // example, a local forward of (-1, 0, 0) gives Atan2 = -90°, then -1, then (-1 % 4
                // + 4) % 4 = 3; a forward of (0, 0, -1) gives 180°, which is 2.
                r.quarter = (Mathf.RoundToInt(Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg / 90f) % 4 + 4) % 4;
                r.flip = r.quarter == 2;
            }
            // Turning by -90° per quarter brings the rider's forward onto +z, so in the seat frame
            // +z is always the rider's front and +x their right.
            Matrix4x4 turn = Matrix4x4.Rotate(Quaternion.Euler(0f, -90f * r.quarter, 0f));
            // toF maps world to the seat frame and fromF maps back. Both are rebuilt every frame
            // because the vehicle moves, while the quarter stays fixed once measured.
            r.toF = turn * r.M.worldToLocalMatrix;
            r.fromF = r.M.localToWorldMatrix * turn.inverse;
            // One key per vehicle and facing. Grid points are stored in the seat frame, which does
            // not depend on where the vehicle is in the world.
            int key = r.v.entityId * 4 + r.quarter;
            Grids g;
            if (!grids.TryGetValue(key, out g)) { g = StartGrids(r.v, r.toF); grids[key] = g; }
            // Until the grid is built and the rider has sat for 0.4 s, nothing is changed and the
            // game's pose shows.
            if (!g.ready || Time.time - r.since < 0.4f) return;
            if (!r.measured)
            {
                Measure(r, g);
                r.measured = true;
                if (r.line != null) Log.Out("[PellavioSeatFit] " + r.line);
                if (r.failed) return;
            }
            // shiftM is in the seat frame; MultiplyVector turns it into a world offset. It is
            // added every frame, so it stays a fixed offset only while animation rewrites the hips
            // each frame.
            r.hips.position += r.fromF.MultiplyVector(r.shiftM);
            // The hips are moved first, so both leg solves start from the shifted hip joints.
            Solve(r.L, r.fromF.MultiplyPoint3x4(r.ankleL), r);
            Solve(r.R, r.fromF.MultiplyPoint3x4(r.ankleR), r);
        }

        /// <summary>
        /// up, lo, foot and toe are the thigh, shin, foot and toe bones, and side is -1 for the
        /// left leg and +1 for the right. l1 and l2 are the thigh and shin lengths, and ankleH is
        /// set when the feet are planned.
        /// </summary>
        class Leg
        {
            public Transform up, lo, foot, toe;
            public float side, len, ankleH;
            public float l1, l2;
            public Shin shin;
        }

        /// <summary>
        /// Per-rider state. shiftM, ankleL and ankleR are in the seat frame and are computed once
        /// in Measure; line is the text logged after measuring.
        /// </summary>
        class Rider
        {
            public EntityPlayer p; public EntityVehicle v; public int seat;
            public Transform M, hips; public Leg L, R;
            public bool flip; public int quarter;
            public Matrix4x4 toF, fromF;
            public bool measured, failed;
            public float since;
            public Vector3 shiftM, ankleL, ankleR;
            public string line;
            public float bottom;
            public float backZ;
        }

        /// <summary>
        /// Riders keyed by player entity id, each kept until the player is no longer seen in an
        /// enabled vehicle.
        /// </summary>
        readonly Dictionary<int, Rider> riders = new Dictionary<int, Rider>();
        // Vehicle entity + quarter turn: one grid per vehicle and facing, shared by its riders.
        static readonly Dictionary<int, Grids> grids = new Dictionary<int, Grids>();

        // Every surface point of the vehicle, binned twice over: by x and z (for floors and roofs)
        // and by x and y (for backs). Built once per vehicle on a worker thread.
        public class Grids
        {
            /// <summary>
            /// Cell size in metres: every lookup bins a coordinate into 2.5 cm cells.
            /// </summary>
            public const float C = 0.025f;
            /// <summary>
            /// Heights of surface points, keyed by the (x, z) cell.
            /// </summary>
            public readonly Dictionary<long, List<float>> yAt = new Dictionary<long, List<float>>();
            /// <summary>
            /// Depths (z) of surface points, keyed by the (x, y) cell.
            /// </summary>
            public readonly Dictionary<long, List<float>> zAt = new Dictionary<long, List<float>>();
            /// <summary>
            /// Written last by the worker thread and read on the main thread, which uses the
            /// dictionaries only once this is true.
            /// </summary>
            public volatile bool ready;
            public int tris;

            /// <summary>
            /// Packs two cell indices into one key, with a in the high 32 bits and b as unsigned in
            /// the low 32 bits, so a negative b does not spill into a. For example K(-1, 2) is
            /// 0xFFFFFFFF00000002.
            /// </summary>
            static long K(int a, int b) { return ((long)a << 32) ^ (uint)b; }
            /// <summary>
            /// Floor division, so negative coordinates land in negative cells: I(-0.01) is -1 and
            /// I(0.024) is 0.
            /// </summary>
            static int I(float v) { return Mathf.FloorToInt(v / C); }
            void Add(Dictionary<long, List<float>> d, int a, int b, float v)
            {
                long k = K(a, b); List<float> l;
                if (!d.TryGetValue(k, out l)) { l = new List<float>(); d[k] = l; }
                l.Add(v);
            }

            /// <summary>
            /// Receives triangles whose vertices are already in the seat frame, together with their
            /// bounding box.
            /// </summary>
            public void Build(List<KeyValuePair<Vector3[], int[]>> jobs, Vector3 mn, Vector3 mx)
            {
                int tn = 0;
                foreach (var j in jobs)
                {
                    var v = j.Key; var idx = j.Value;
                    for (int t = 0; t + 2 < idx.Length; t += 3)
                    {
                        Vector3 a = v[idx[t]], b = v[idx[t + 1]], c = v[idx[t + 2]];
                        Vector3 lo = Vector3.Min(Vector3.Min(a, b), c), hi = Vector3.Max(Vector3.Max(a, b), c);
                        if (hi.x < mn.x || hi.y < mn.y || hi.z < mn.z || lo.x > mx.x || lo.y > mx.y || lo.z > mx.z) continue;
                        tn++;
                        // Each triangle is sampled on a barycentric grid with steps of about 2 cm
                        // along its longest edge, capped at 60 steps. A 0.5 m edge gives n = 25,
                        // which is 26·27/2 = 351 points; edges longer than 1.2 m are sampled more
                        // sparsely.
                        float em = Mathf.Max((b - a).magnitude, Mathf.Max((c - a).magnitude, (c - b).magnitude));
                        int n = Mathf.Clamp(Mathf.CeilToInt(em / 0.02f), 1, 60);
                        for (int i = 0; i <= n; i++)
                            for (int k = 0; k <= n - i; k++)
                            {
                                Vector3 p = a + (b - a) * (i / (float)n) + (c - a) * (k / (float)n);
                                Add(yAt, I(p.x), I(p.z), p.y);
                                Add(zAt, I(p.x), I(p.y), p.z);
                            }
                    }
                }
                tris = tn;
                ready = true;
            }

            // Highest surface below y0 and above y1 - a floor, step or seat cushion.
            public float Down(float x, float z, float y0, float y1)
            {
                // Looks in the 3×3 cells around (x, z), so a surface up to one cell away counts.
                // Both bounds are strict, and NaN means nothing was found.
                float best = float.NaN; int I0 = I(x), K0 = I(z);
                for (int a = -1; a <= 1; a++)
                    for (int b = -1; b <= 1; b++)
                    {
                        List<float> l;
                        if (!yAt.TryGetValue(K(I0 + a, K0 + b), out l)) continue;
                        foreach (float v in l)
                            if (v < y0 && v > y1 && (float.IsNaN(best) || v > best)) best = v;
                    }
                return best;
            }

            // Lowest ceiling above y0 and below y1.
            public float Up(float x, float z, float y0, float y1)
            {
                // Same 3×3 search as Down, but keeps the lowest value above y0.
                float best = float.NaN; int I0 = I(x), K0 = I(z);
                for (int a = -1; a <= 1; a++)
                    for (int b = -1; b <= 1; b++)
                    {
                        List<float> l;
                        if (!yAt.TryGetValue(K(I0 + a, K0 + b), out l)) continue;
                        foreach (float v in l)
                            if (v > y0 && v < y1 && (float.IsNaN(best) || v < best)) best = v;
                    }
                return best;
            }

            // Surface points within r of p, none below minY.
            public void Points(Vector3 p, float r, float minY, List<Vector3> res)
            {
                // Covers enough cells to hold the radius plus one spare. For r = 0.06, n =
                // ceil(2.4) + 1 = 4, which is a 9×9 block.
                int I0 = I(p.x), K0 = I(p.z), n = Mathf.CeilToInt(r / C) + 1;
                float r2 = r * r;
                for (int a = -n; a <= n; a++)
                    for (int b = -n; b <= n; b++)
                    {
                        List<float> l;
                        if (!yAt.TryGetValue(K(I0 + a, K0 + b), out l)) continue;
                        // Points come back at their cell's centre in x and z, so results are
                        // quantised to 2.5 cm across the floor plane.
                        float x = (I0 + a + 0.5f) * C, z = (K0 + b + 0.5f) * C;
                        float dx = x - p.x, dz = z - p.z, d0 = dx * dx + dz * dz;
                        // Cells whose centre is already farther than r across the floor plane are
                        // skipped before their heights are checked.
                        if (d0 > r2) continue;
                        foreach (float y in l)
                        {
                            if (y < minY) continue;
                            float dy = y - p.y;
                            if (d0 + dy * dy >= r2) continue;
                            res.Add(new Vector3(x, y, z));
                        }
                    }
            }

            // Highest z below z0 and above z1, on (x, y).
            public float Back(float x, float y, float z0, float z1)
            {
                // Uses the (x, y) bins, so this finds the nearest surface behind z0, such as a
                // backrest.
                float best = float.NaN; int I0 = I(x), K0 = I(y);
                for (int a = -1; a <= 1; a++)
                    for (int b = -1; b <= 1; b++)
                    {
                        List<float> l;
                        if (!zAt.TryGetValue(K(I0 + a, K0 + b), out l)) continue;
                        foreach (float v in l)
                            if (v < z0 && v > z1 && (float.IsNaN(best) || v > best)) best = v;
                    }
                return best;
            }
        }

        // The shin's radius, read from the rider's baked mesh in bands along it and sectors around it.
        public class Shin
        {
            /// <summary>
            /// The shin is split into NB bands along its length and NS sectors of 30° around it. r
            /// holds the largest body radius in each band and sector, max the largest overall (used
            /// as the search radius in Hits), and n the number of points counted.
            /// </summary>
            public const int NB = 5, NS = 12;
            public readonly float[,] r = new float[NB, NS];
            public float max;
            public int n;

            // The rider's own front across the shin, used to number the sectors.
            public static Vector3 Front(Vector3 d, float side)
            {
                // Uses the same forward, up and outward pole as the knee solve, projected square
                // to the shin; if it is parallel to the shin, world forward is used instead.
                Vector3 fw = new Vector3(side * 0.12f, 0.3f, 0.9f);
                Vector3 f = fw - d * Vector3.Dot(fw, d);
                return f.sqrMagnitude > 0.00000001f ? f.normalized : Vector3.forward;
            }

            public static Shin Measure(List<Vector3> pts, Vector3 knee, Vector3 ankle, float side)
            {
                Shin sh = new Shin();
                Vector3 d = ankle - knee; float len = d.magnitude;
                // A knee-to-ankle distance under 10 cm gives no shin, and the planning then runs
                // without the shin check.
                if (len < 0.1f) return null;
                d /= len;
                Vector3 f = Front(d, side);
                Vector3 s = Vector3.Cross(d, f);
                foreach (Vector3 p in pts)
                {
                    Vector3 o = p - knee;
                    // u is the fraction along the shin; only 0.15..0.95 is kept, which leaves out
                    // the knee and ankle joints.
                    float u = Vector3.Dot(o, d) / len;
                    if (u < 0.15f || u >= 0.95f) continue;
                    Vector3 r = o - d * (u * len);
                    float rr = r.magnitude;
                    if (rr > 0.15f || rr < 0.0001f) continue;
                    // Maps u in 0.15..0.95 to bands 0..4; for example u = 0.94 gives 4.94, so band
                    // 4.
                    int bi = Mathf.Clamp((int)((u - 0.15f) / 0.8f * NB), 0, NB - 1);
                    int se = Sector(r, f, s);
                    if (rr > sh.r[bi, se]) sh.r[bi, se] = rr;
                    sh.n++;
                }
                // Fewer than 50 points is treated as an unreadable shin.
                if (sh.n < 50) return null;
                for (int b = 0; b < NB; b++)
                {
                    float m = 0f;
                    for (int i = 0; i < NS; i++) m = Mathf.Max(m, sh.r[b, i]);
                    // Sectors with no points take the band's largest radius, so a gap counts as
                    // full width. A band with no points at all stays at zero.
                    for (int i = 0; i < NS; i++) if (sh.r[b, i] <= 0f) sh.r[b, i] = m;
                    sh.max = Mathf.Max(sh.max, m);
                }
                return sh;
            }

            public static int Sector(Vector3 o, Vector3 f, Vector3 s)
            {
                // The angle is measured from the front f toward the side s and split into 30°
                // sectors. A point along s is at 90°, which is sector 3.
                float a = Mathf.Atan2(Vector3.Dot(o, s), Vector3.Dot(o, f)) * Mathf.Rad2Deg;
                if (a < 0f) a += 360f;
                return Mathf.Clamp((int)(a / 30f), 0, NS - 1);
            }

            // How many of 17 slices along the shin have vehicle surface inside it; deepest is the
            // largest overlap, in metres.
            public int Hits(Grids g, Vector3 knee, Vector3 ankle, float side, float minY, out float deepest)
            {
                deepest = 0f;
                Vector3 d = ankle - knee; float len = d.magnitude;
                if (len < 0.001f) return 0;
                d /= len;
                Vector3 f = Front(d, side);
                Vector3 s = Vector3.Cross(d, f);
                int n = 0;
                List<Vector3> near = new List<Vector3>();
                for (int i = 0; i < 17; i++)
                {
                    // Slices run from u = 0.15 to 0.95 in steps of 0.05. The last slice (u = 0.95)
                    // maps to 5 and is clamped to band 4.
                    float u = 0.15f + 0.05f * i;
                    int bi = Mathf.Clamp((int)((u - 0.15f) / 0.8f * NB), 0, NB - 1);
                    Vector3 mid = knee + d * (u * len);
                    near.Clear();
                    // minY leaves out surface below the given height, such as the floor the foot
                    // stands on.
                    g.Points(mid, max, minY, near);
                    bool hit = false;
                    foreach (Vector3 p in near)
                    {
                        Vector3 o = p - mid;
                        o -= d * Vector3.Dot(o, d);
                        // Only points within 3 cm along the shin of this slice count toward it.
                        if (Mathf.Abs(Vector3.Dot(p - mid, d)) > 0.03f) continue;
                        float rr = o.magnitude, rcap = r[bi, Sector(o, f, s)];
                        // A point counts only if it lies closer to the shin's axis than the body's
                        // own radius in that sector.
                        if (rr >= rcap) continue;
                        hit = true;
                        deepest = Mathf.Max(deepest, rcap - rr);
                    }
                    if (hit) n++;
                }
                return n;
            }
        }

        // Pure functions over a vehicle's shape grid.
        public static class Plan
        {
            /// <summary>
            /// Samples a 3×3 patch around the hips, 12 cm apart sideways and 15 cm apart fore and
            /// aft, shifted 2 cm back, for the highest surface between 30 cm below and up above the
            /// seat bottom.
            /// </summary>
            public static float Cushion(Grids g, Vector3 H, float bot, float up, out float drop)
            {
                List<float> ys = new List<float>(); drop = 0f;
                for (int di = -1; di <= 1; di++)
                    for (int dk = -1; dk <= 1; dk++)
                    {
                        float y = g.Down(H.x + di * 0.12f, H.z + dk * 0.15f - 0.02f, bot + up, bot - 0.3f);
                        if (!float.IsNaN(y)) ys.Add(y);
                    }
                // Fewer than 3 hits gives NaN; otherwise the median resists stray edges.
                if (ys.Count < 3) return float.NaN;
                ys.Sort();
                float med = ys[ys.Count / 2];
                // A positive drop lowers the hips and a negative one raises them by less than up.
                // For example, a bottom at 0.50 over a cushion at 0.42 gives a drop of 0.08, while
                // a cushion at 0.55 with up = 0.1 gives -0.05.
                drop = Mathf.Clamp(bot - med, -up, 0.3f);
                return med;
            }

            // The roof over the head: the median of the ceilings found on and around it, within 0.6m.
            public static float Roof(Grids g, Vector3 head)
            {
                List<float> ys = new List<float>();
                for (int a = -1; a <= 1; a++)
                    for (int b = -1; b <= 1; b++)
                    {
                        // Only the centre and its four straight neighbours (6 cm away) are
                        // sampled, and at least 3 must hit.
                        if (a != 0 && b != 0) continue;
                        float y = g.Up(head.x + a * 0.06f, head.z + b * 0.06f, head.y - 0.02f, head.y + 0.6f);
                        if (!float.IsNaN(y)) ys.Add(y);
                    }
                if (ys.Count < 3) return float.NaN;
                ys.Sort();
                return ys[ys.Count / 2];
            }

            // How far forward the back rest presses (0..0.25m), from the backrest behind the rider.
            public static float Backrest(Grids g, Vector3 H, float drop, float back, out float fwd)
            {
                List<float> xs = new List<float>(); fwd = 0f;
                for (int dk = -1; dk <= 1; dk++)
                    for (int n = 0; n < 4; n++)
                    {
                        // Samples 3 columns 10 cm apart at 4 heights from 15 cm above the lowered
                        // hips, in 10 cm steps. Each looks for the nearest surface behind a point
                        // 20 cm in front of the hips, up to 80 cm back.
                        float x = g.Back(H.x + dk * 0.1f, H.y - drop + 0.15f + n * 0.1f, H.z + 0.2f, H.z - 0.8f);
                        if (!float.IsNaN(x)) xs.Add(x);
                    }
                if (xs.Count < 3) return float.NaN;
                xs.Sort();
                float med = xs[xs.Count / 2];
                // For example, a rider's back at z -0.20 and a backrest median at -0.15 give fwd =
                // 0.06; a backrest behind the rider's back gives 0.
                fwd = Mathf.Clamp(med + 0.01f - back, 0f, 0.25f);
                return med;
            }

            // Where the seat ends in front of the hips: the first place with no surface near the cushion's height.
            // Two misses in a row, so a small gap in the surface is crossed.
            public static float SeatFront(Grids g, float x, float z0, float cushY)
            {
                // Walks forward in 2.5 cm steps looking for surface within 6 cm above and 10 cm
                // below the cushion height.
                int miss = 0;
                float z = z0;
                for (; z < z0 + 0.9f; z += 0.025f)
                {
                    if (float.IsNaN(g.Down(x, z, cushY + 0.06f, cushY - 0.1f)))
                    {
                        // Returns the first missed step. With surface at z0 and z0 + 0.025 and
                        // misses at +0.05 and +0.075, the second miss gives z0 + 0.05. If the seat
                        // never ends, the result is about z0 + 0.9.
                        if (++miss >= 2) return z - 0.025f;
                    }
                    else miss = 0;
                }
                return z;
            }

            // The feet start where the seat ends, and at least 20cm in front of the hips.
            public static float FeetStart(float front, float hipZ) { return Mathf.Max(front, hipZ + 0.2f); }

            // Searches the floor in front of the seat, straight ahead and up to 12cm inboard, for the ankle spot
            // closest to the wanted reach. With a measured shin, spots where the shin would pass through the
            // vehicle are skipped, and a second pass also looks under the seat front. If every spot is blocked,
            // the one with the fewest blocked slices is used.
            public static Vector3 Foot(Grids g, Vector3 hipM, Vector3 fa, float ankleH, float l1, float l2, float side,
                                       Shin shin, float z0, float cushY, float centreX, out string info)
            {
                info = "no floor found, the game's pose is kept";
                Vector3 bestA = fa, bestB = fa;
                float cand = float.MaxValue;
                string candI = null;
                // The second pass, which starts 30 cm further back under the seat front, runs only
                // when there is a measured shin.
                int hits = int.MaxValue, passes = shin != null ? 2 : 1;
                for (int pass = 0; pass < passes; pass++)
                    for (int side2 = 0; side2 < 3; side2++)
                    {
                        float x = fa.x + Mathf.Sign(centreX - fa.x) * 0.06f * side2;
                        // Aiming for 90% of the full leg length keeps the knee bent.
                        float reach = (l1 + l2) * 0.9f;
                        float fl = float.NaN, wall = float.NaN;
                        List<Vector3> ours = new List<Vector3>();
                        for (float z = pass == 0 ? z0 : z0 - 0.3f; z <= z0 + 0.9f; z += 0.025f)
                        {
                            // Floor is searched between 12 cm and 1.4 m below the cushion.
                            float y = g.Down(x, z, cushY - 0.12f, cushY - 1.4f);
                            if (float.IsNaN(y)) continue;
                            if (float.IsNaN(fl) || y < fl) fl = y;
                            // Ahead of z0, a surface more than 15 cm above the lowest floor found
                            // so far counts as a wall and ends the scan.
                            if (z >= z0 && y > fl + 0.15f) { wall = z; break; }
                            ours.Add(new Vector3(x, y + ankleH, z));
                        }
                        float d = float.MaxValue; int hr = 0;
                        foreach (Vector3 t in ours)
                        {
                            // Spots within 12 cm of a wall are skipped, and so are spots more than
                            // 6 cm above the lowest floor.
                            if (!float.IsNaN(wall) && t.z > wall - 0.12f) continue;
                            if (t.y - ankleH > fl + 0.06f) continue;
                            float dd = Mathf.Abs((t - hipM).magnitude - reach);
                            if (shin != null)
                            {
                                float dep;
                                // The knee comes from the same two-bone maths as Solve. minY sits
                                // 3 cm above the floor, so the floor under the foot does not count
                                // as blocking.
                                int h = shin.Hits(g, Knee(hipM, t, l1, l2, side), t, side, fl + 0.03f, out dep);
                                if (h > 0)
                                {
                                    // Blocked: kept as a fallback, fewest blocked slices first, then closest to the reach.
                                    hr++;
                                    if (h > hits || (h == hits && dd >= cand)) continue;
                                    hits = h; cand = dd; bestB = t; candI = "floor " + fl.ToString("F2") + ", every place blocked along the shin" +
                                        " (best: " + h + " of 17 points, " + (dep * 100f).ToString("F0") +
                                        " cm deep), reach off by " + (dd * 100f).ToString("F0") + " cm";
                                    continue;
                                }
                            }
                            if (dd < d) { d = dd; bestA = t; }
                        }
                        // The first line with any unblocked spot wins, trying straight ahead
                        // before inboard and the main pass before the under-seat pass.
                        if (d < float.MaxValue)
                        {
                            info = "floor " + fl.ToString("F2") + (float.IsNaN(wall) ? "" : ", wall at z " + wall.ToString("F2")) +
                                ", reach off by " + (d * 100f).ToString("F0") + " cm" +
                                (side2 > 0 ? ", " + (side2 * 6) + " cm inboard" : "") +
                                (hr > 0 ? ", " + hr + " places skipped (shin blocked)" : "") +
                                (pass > 0 ? ", under the seat front" : "");
                            return bestA;
                        }
                    }
                if (candI != null) { info = candI; return bestB; }
                // When nothing is found, bestA is still fa, the foot's own position moved with the
                // hips.
                return bestA;
            }

            public static Vector3 Knee(Vector3 hip, Vector3 t, float l1, float l2, float side)
            {
                // The knee pole in the seat frame points forward, up and outward by side, matching
                // the pole in Solve.
                Vector3 pole = new Vector3(side * 0.12f, 0.3f, 0.9f);
                Vector3 d = t - hip; float len = d.magnitude;
                if (len < 0.0001f) return hip;
                // Clamping keeps the triangle solvable: never straight, never folded flat.
                float c = Mathf.Clamp(len, Mathf.Abs(l1 - l2) + 0.001f, (l1 + l2) * 0.999f);
                Vector3 u = d / len;
                Vector3 p = pole - u * Vector3.Dot(pole, u);
                if (p.sqrMagnitude < 0.00000001f) return hip + u * l1;
                p.Normalize();
                // Law of cosines for the hip angle. For l1 = l2 = 0.45 and c = 0.6, a = 0.36 /
                // 0.54 ≈ 0.667 and h ≈ 0.745, so the knee is 0.30 m along the hip-target line and
                // 0.335 m toward the pole.
                float a = Mathf.Clamp((l1 * l1 + c * c - l2 * l2) / (2f * l1 * c), -1f, 1f);
                float h = Mathf.Sqrt(1f - a * a);
                return hip + u * (l1 * a) + p * (l1 * h);
            }
        }

        static Leg MakeLeg(Transform root, string s, float side)
        {
            // The toe bone is optional; the upper leg, leg and foot must all exist.
            Leg l = new Leg { up = Find(root, s + "UpLeg"), lo = Find(root, s + "Leg"),
                              foot = Find(root, s + "Foot"), toe = Find(root, s + "ToeBase"), side = side };
            if (l.up == null || l.lo == null || l.foot == null) return null;
            // Lengths are read from the bones' world positions in the pose at first sight.
            l.l1 = (l.lo.position - l.up.position).magnitude;
            l.l2 = (l.foot.position - l.lo.position).magnitude;
            l.len = l.l1 + l.l2;
            return l;
        }

        /// <summary>
        /// Reads the meshes on the main thread, copying vertices already moved into the seat frame,
        /// so the worker thread gets plain arrays and never touches the Unity objects.
        /// </summary>
        Grids StartGrids(EntityVehicle v, Matrix4x4 toM)
        {
            Grids g = new Grids();
            List<KeyValuePair<Vector3[], int[]>> jobs = new List<KeyValuePair<Vector3[], int[]>>();
            Vector3 mn = new Vector3(1e9f, 1e9f, 1e9f), mx = -mn;
            foreach (MeshFilter f in v.GetComponentsInChildren<MeshFilter>())
            {
                // Meshes whose name starts with "MzLod" are skipped, except "MzLod1" when
                // MzMesh.NotReadable is true for its parent.
                if (f.name.StartsWith("MzLod") && !(f.name == "MzLod1" && MzMesh.NotReadable(f.transform.parent))) continue;
                Mesh msh = f.sharedMesh; Renderer r = f.GetComponent<Renderer>();
                // Only meshes that have an enabled renderer and readable vertex data are used.
                if (msh == null || r == null || !r.enabled || !msh.isReadable) continue;
                string mn2 = f.name.ToLowerInvariant();
                // Parts named with "wheel" are left out unless the name also contains "steer".
                if (mn2.Contains("wheel") && !mn2.Contains("steer")) continue;
                Matrix4x4 m = toM * f.transform.localToWorldMatrix;
                Vector3[] vs = msh.vertices, wv = new Vector3[vs.Length];
                for (int i = 0; i < vs.Length; i++)
                {
                    wv[i] = m.MultiplyPoint3x4(vs[i]);
                    mn = Vector3.Min(mn, wv[i]); mx = Vector3.Max(mx, wv[i]);
                }
                jobs.Add(new KeyValuePair<Vector3[], int[]>(wv, msh.triangles));
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { g.Build(jobs, mn, mx); }
                catch (Exception x) { Log.Warning("[PellavioSeatFit] grids: " + x.Message); g.ready = true; }
            });
            return g;
        }

        void Measure(Rider r, Grids g)
        {
            Matrix4x4 m = r.toF;

            // The rider's own body, baked in its current pose, in the seat's frame.
            Vector3 H = m.MultiplyPoint3x4(r.hips.position);
            // ps holds every sampled body point; Lp and Rp hold those within 20 cm of each foot
            // (0.04 is 0.2 squared).
            List<Vector3> ps = new List<Vector3>(), Lp = new List<Vector3>(), Rp = new List<Vector3>();
            Vector3 wL = m.MultiplyPoint3x4(r.L.foot.position), wR = m.MultiplyPoint3x4(r.R.foot.position);
            foreach (SkinnedMeshRenderer s in r.p.transform.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (s.sharedMesh == null) continue;
                Mesh bake = new Mesh();
                // A renderer whose bake throws is skipped.
                try { s.BakeMesh(bake); } catch { continue; }
                Matrix4x4 mm = m * s.transform.localToWorldMatrix;
                Vector3[] vs = bake.vertices;
                // Every second vertex is used, halving the work.
                for (int i = 0; i < vs.Length; i += 2)
                {
                    Vector3 w = mm.MultiplyPoint3x4(vs[i]);
                    ps.Add(w);
                    if ((w - wL).sqrMagnitude < 0.04f) Lp.Add(w);
                    if ((w - wR).sqrMagnitude < 0.04f) Rp.Add(w);
                }
                // The baked mesh is only a scratch copy and is destroyed straight away.
                UnityEngine.Object.Destroy(bake);
            }
            string line = r.v.EntityClass.entityClassName + " seat " + (r.seat + 1);
            // Shins are measured from the whole body, before the point count is checked.
            r.L.shin = Shin.Measure(ps, m.MultiplyPoint3x4(r.L.lo.position), wL, -1f);
            r.R.shin = Shin.Measure(ps, m.MultiplyPoint3x4(r.R.lo.position), wR, 1f);
            // Under 100 body points, shiftM and the ankle targets stay at their zero defaults.
            if (ps.Count < 100)
            {
                r.failed = true;
                r.line = line + ": rider body not readable, the game's pose is kept";
                return;
            }

            // The rider's own shape, on the square seat.
            float bot = float.MaxValue, back = float.MaxValue;
            Vector3 head = new Vector3(0f, -1e9f, 0f);
            foreach (Vector3 v in ps)
            {
                // head is the highest body point within 20 cm sideways and 35 cm fore and aft of
                // the hips.
                if (Mathf.Abs(v.x - H.x) < 0.2f && Mathf.Abs(v.z - H.z) < 0.35f && v.y > head.y) head = v;
                // bot is the lowest body point below the hips, within 18 cm sideways and from 20
                // cm behind to 25 cm in front.
                if (Mathf.Abs(v.x - H.x) < 0.18f && v.z > H.z - 0.2f && v.z < H.z + 0.25f && v.y < H.y && v.y < bot) bot = v.y;
                // back is the rearmost body point within 16 cm sideways, between 15 and 50 cm
                // above the hips.
                if (Mathf.Abs(v.x - H.x) < 0.16f && v.y > H.y + 0.15f && v.y < H.y + 0.5f && v.z < back) back = v.z;
            }
            if (bot == float.MaxValue || back == float.MaxValue)
            {
                r.failed = true;
                r.line = line + ": rider body not readable, the game's pose is kept";
                return;
            }
            // Where the cushion is, how far the head has to clear the roof, and how far forward the back rest presses.
            string why = "";
            float upReach = 0.1f, drop;
            float[] ups;
            // Seats beyond the configured list use its last value; with "0.05|0.1", seat 3 uses
            // 0.1. Without a list the reach is 0.1 m.
            if (upCfg.TryGetValue(r.v.EntityClass.entityClassName, out ups) && ups.Length > 0)
                upReach = ups[Mathf.Min(r.seat, ups.Length - 1)];
            float cushY = Plan.Cushion(g, H, bot, upReach, out drop);
            why += float.IsNaN(cushY) ? "no cushion found under the seat" : "cushion " + cushY.ToString("F2") +
                " m, seat bottom " + bot.ToString("F2") + " m";
            // head.y above -1e8 means a head point was found.
            float roof = head.y > -1e8f ? Plan.Roof(g, head) : float.NaN;
            // The bracketed term is the clearance left once the head moves with the drop; below
            // zero means it comes within 3 cm of the roof.
            if (!float.IsNaN(roof) && roof - 0.03f - (head.y - drop) < 0f)
            {
                // The head would touch the roof: the hips go down further, by at most 5cm more.
                drop = Mathf.Min(drop - (roof - 0.03f - (head.y - drop)), Mathf.Max(drop, 0f) + 0.05f);
                why += ", head room limits the seat (roof " + roof.ToString("F2") + " m)";
            }
            float fwd;
            float h0 = Plan.Backrest(g, H, drop, back, out fwd);
            if (!float.IsNaN(h0)) why += ", backrest " + h0.ToString("F2") + " m, back " + back.ToString("F2") + " m";
            // The hips move down by drop and forward by fwd, never sideways.
            r.shiftM = new Vector3(0f, -drop, fwd);
            r.bottom = H.y - bot;
            r.backZ = back - H.z;

            // The feet go in front of where the seat ends under the shifted hips.
            Vector3 hipM = H + r.shiftM;
            // Without a cushion, the seat bottom stands in for its height.
            float cushS = float.IsNaN(cushY) ? bot : cushY;
            float z0 = Plan.FeetStart(Plan.SeatFront(g, hipM.x, hipM.z, cushS), hipM.z);
            string whyL, whyR;
            r.ankleL = Foot(r.L, g, r.shiftM, z0, m, Lp, cushS, H.x, out whyL);
            r.ankleR = Foot(r.R, g, r.shiftM, z0, m, Rp, cushS, H.x, out whyR);
            r.line = line + ": hips " + (drop >= 0f ? "down " : "up ") + (Mathf.Abs(drop) * 100f).ToString("F0") +
                " cm, forward " + (fwd * 100f).ToString("F0") + " cm (" + why +
                "); feet at " + r.ankleL.ToString("F2") + " / " + r.ankleR.ToString("F2") + " (L " + whyL + "; R " + whyR + ")";
        }

        // One foot's target on the floor, for the hips after they are shifted onto the seat.
        Vector3 Foot(Leg g, Grids gr, Vector3 shift, float z0, Matrix4x4 m, List<Vector3> feet, float cushY, float centreX, out string info)
        {
            // fa and H are the foot and hip joint in the seat frame, moved by the planned shift.
            Vector3 fa = m.MultiplyPoint3x4(g.foot.position) + shift, hipF = m.MultiplyPoint3x4(g.up.position);
            Vector3 H = hipF + shift;
            // The ankle above the sole, from the rider's own pose - the foot's height is what puts it on a floor.
            float minD = float.MaxValue;
            // The lowest body point near the foot is taken as the sole.
            foreach (Vector3 p in feet) if (p.y < minD) minD = p.y;
            // fa.y - shift.y is the foot's height before the shift. A foot at 0.20 over a sole at
            // 0.12 gives 0.08, clamped to 3..15 cm; with no sole points it is 8 cm.
            g.ankleH = minD == float.MaxValue ? 0.08f : Mathf.Clamp((fa.y - shift.y) - minD, 0.03f, 0.15f);
            return Plan.Foot(gr, H, fa, g.ankleH, g.l1, g.l2, g.side, g.shin, z0, cushY, centreX, out info);
        }

        void Solve(Leg g, Vector3 t, Rider r)
        {
            // The seat frame's axes in world space.
            Vector3 fw = r.fromF.MultiplyVector(Vector3.forward).normalized;
            Vector3 up = r.fromF.MultiplyVector(Vector3.up).normalized;
            Vector3 si = r.fromF.MultiplyVector(Vector3.right).normalized;
            // The knee points forward and up, a little outward.
            Vector3 pole = fw * 0.9f + up * 0.3f + si * (g.side * 0.12f);
            // Current bone positions, which already include this frame's hip shift.
            Vector3 hip = g.up.position, kn = g.lo.position, ankle = g.foot.position;
            // The lengths come from the current pose, not from l1 and l2.
            float a = (kn - hip).magnitude, b = (ankle - kn).magnitude;
            if (a < 0.0001f || b < 0.0001f) return;
            Vector3 d = t - hip; float dist = d.magnitude;
            if (dist < 0.0001f) return;
            // Inside the workable range so the two-bone maths cannot break.
            float c = Mathf.Clamp(dist, Mathf.Abs(a - b) + 0.001f, (a + b) * 0.999f);
            Vector3 u = d / dist;
            Vector3 p = pole - u * Vector3.Dot(pole, u);
            if (p.sqrMagnitude < 0.00000001f) return;
            p.Normalize();
            // Law of cosines, as in Plan.Knee, which places the knee where the planning expected
            // it.
            float cosA = Mathf.Clamp((a * a + c * c - b * b) / (2f * a * c), -1f, 1f);
            float sinA = Mathf.Sqrt(1f - cosA * cosA);
            Vector3 knee = hip + u * (a * cosA) + p * (a * sinA);

            // Chain rotations instead of world targets: the bones keep their own world rolls.
            Quaternion fr = g.foot.rotation;
            // Turning the thigh by the shortest rotation keeps its roll.
            g.up.rotation = Quaternion.FromToRotation(kn - hip, knee - hip) * g.up.rotation;
            // The shin aims at the point c along the hip-target line, so a target out of reach is
            // met as closely as possible on that line.
            g.lo.rotation = Quaternion.FromToRotation(g.foot.position - g.lo.position, hip + u * c - g.lo.position) * g.lo.rotation;
            g.foot.rotation = fr;

            // The toes point forward and down by about the ankle's height, so the sole rests on the floor.
            if (g.toe != null)
            {
                Vector3 tv = g.toe.position - g.foot.position; float tl = tv.magnitude;
                if (tl > 0.0001f)
                {
                    // The toe drops by 85% of the ankle height, at most 90% of the toe's length.
                    // With ankleH = 0.08 and tl = 0.12, x = 0.068 and the forward part is about
                    // 0.099, which tilts the foot about 34° down.
                    float x = Mathf.Min(g.ankleH * 0.85f, tl * 0.9f);
                    Vector3 want = (fw * Mathf.Sqrt(Mathf.Max(tl * tl - x * x, 0.0001f)) - up * x).normalized;
                    g.foot.rotation = Quaternion.FromToRotation(tv, want) * g.foot.rotation;
                }
            }
        }
    }
}
