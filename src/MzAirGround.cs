/*
 * Converts scene points to world points by adding Origin.position, reads terrain, block and mesh
 * heights from the game World, and returns surface heights in scene space again. Ground gives a
 * smooth aiming height. Surface gives a damage height and falls back to Top for columns whose
 * chunk has no collision mesh. March steps a ray against Surface. Track runs only on the server:
 * it predicts a bomb's landing point and puts chunk observers in a shared static list, which
 * Update on an active instance empties as each entry's time runs out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BriteNor
{
    /// <summary>
    /// Terrain and structure altitude for bombs, sight traces and ground probes, read from the
    /// world's height data in scene coordinates.
    /// </summary>
    public class MzAirGround : MonoBehaviour
    {
        private const float Drag = 0.02f;

        /// <summary>GROUND surface for continuous aiming: the stored terrain height, or the
        /// engine's height where it lies within 2.5 blocks of that terrain.</summary>
        public static bool Ground(Vector3 scene, out float y)
        {
            y = 0f;
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (w == null) return false;
            Vector3 wp = scene + Origin.position;
            // Flooring maps a negative coordinate to the block column that contains it, not the
            // one nearer zero.
            int x = Mathf.FloorToInt(wp.x), z = Mathf.FloorToInt(wp.z);
            float h = w.GetHeightAt(wp.x, wp.z);
            int th = w.GetTerrainHeight(x, z);
            // th + 1 is the top face of the terrain block. With th 40 and h 41.8, the gap to 41 is
            // 0.8, so 41.8 is used; with h 45 the gap is 4, so 41 is used. With no terrain height,
            // the engine height is used alone.
            float surf = th > 0
                ? (h > 0f && Mathf.Abs(h - (th + 1)) < 2.5f ? h : th + 1f)
                : h;
            if (surf <= 0f) return false;
            // Subtracting the origin's y puts the height back in scene space, the same space as
            // the input point.
            y = surf - Origin.position.y;
            return true;
        }

        /// <summary>DAMAGE surface for bombs and projectiles. A chunk with a collision mesh
        /// answers its terrain height less 1.5; a chunk without one answers the top of the
        /// column (structure included); no chunk answers the engine's height.</summary>
        public static bool Surface(Vector3 scene, out float y)
        {
            y = 0f;
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (w == null) return false;
            Vector3 wp = scene + Origin.position;
            int x = Mathf.FloorToInt(wp.x), z = Mathf.FloorToInt(wp.z);
            // The y used to find the chunk is clamped to 1..250, so a point below or high above
            // the world still finds its column's chunk.
            Chunk ck = w.GetChunkFromWorldPos(x, Mathf.Clamp((int)wp.y, 1, 250), z) as Chunk;
            float surf;
            if (ck != null)
            {
                surf = ck.IsCollisionMeshGenerated ? w.GetTerrainHeight(x, z) - 1.5f : Top(w, wp);
            }
            else
                surf = w.GetHeightAt(wp.x, wp.z);
            if (surf <= 0f) return false;
            y = surf - Origin.position.y;
            return true;
        }

        /// <summary>
        /// Top of the column at a world point: the highest block where a structure stands at
        /// least two blocks over the terrain, otherwise the engine's height when it matches the
        /// terrain, else the highest block.
        /// </summary>
        public static float Top(World w, Vector3 wp)
        {
            int x = Mathf.FloorToInt(wp.x), z = Mathf.FloorToInt(wp.z);
            int b = w.GetHeight(x, z);
            int th = w.GetTerrainHeight(x, z);
            float h = w.GetHeightAt(wp.x, wp.z);
            if (b <= 0) return h;
            // With b 52 over th 40 the column rises 12 blocks, so the roof at 53 is returned even
            // if the engine height reads the ground.
            if (b - th >= 2) return b + 1;                              // a structure stands: its roof
            // With b 41, th 40 and h 41.6, the engine height is 0.6 from the terrain top, so it is
            // returned instead of 42.
            if (h > 0f && Mathf.Abs(h - (th + 1)) < 2.5f) return h;     // terrain carries the mesh
            return b + 1;                                               // structure block, mesh lags
        }

        /// <summary>
        /// March a ray in 2 m steps to the first surface crossing, then BRACKET that crossing
        /// with six halvings of the final 2 m span.
        /// </summary>
        public static bool March(Vector3 from, Vector3 dir, float max, out Vector3 hit, out float dist)
        {
            hit = Vector3.zero; dist = 0f;
            float g;
            Vector3 prev = from;
            // Samples fall at 2, 4, 6 m and so on up to max. A crossing in the first 2 m is
            // bracketed between from and the 2 m point, and a max below 2 tests nothing.
            for (float d = 2f; d <= max; d += 2f)
            {
                Vector3 p = from + dir * d;
                if (Surface(p, out g) && p.y < g)
                {
                    Vector3 lo = prev, hi = p;
                    // Six halvings shrink the 2 m span to 2/64 = 0.03125 m. hi always stays on the
                    // below-surface side, so the hit lies at most that far past the true crossing.
                    for (int i = 0; i < 6; i++)
                    {
                        Vector3 m = (lo + hi) * 0.5f;
                        if (Surface(m, out g) && m.y < g) hi = m; else lo = m;
                    }
                    hit = hi; dist = Vector3.Distance(from, hi); return true;
                }
                prev = p;
            }
            return false;
        }

        // ---- server-held ground for track bombs' free fall ----
        private class Obs { public ChunkManager.ChunkObserver o; public float until; }
        /// <summary>
        /// Shared by every instance and by the static Track. Each entry holds an observer and the
        /// Time.time at which it is released.
        /// </summary>
        private static readonly List<Obs> list = new List<Obs>();

        /// <summary>
        /// Integrate where a track bomb FALLS (gravity, 0.999 drag per step, 50 ms steps, at most
        /// 60 s) and keep the ground loaded on the server: an observer over the fall point, and a
        /// second one over the laser spot when it lies more than 30 m away (both world points).
        /// Observers are held for the fall time plus 20 s.
        /// </summary>
        public static void Track(Vector3 world, Vector3 vel, bool lased, Vector3 laseWorld)
        {
            // Any exception is logged as a warning, and observers already added stay in the list.
            try
            {
                ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                GameManager ggm = GameManager.Instance;
                // Clients and a missing world return at once, so no ground is loaded there.
                if (cm == null || !cm.IsServer || ggm == null || ggm.World == null) return;
                Vector3 pos = world, v = vel; float t = 0f;
                // At 0.05 s per step the loop runs at most 1200 times. It compares against the
                // engine height in world coordinates, not against Surface.
                while (t < 60f)
                {   // 50 ms integration: gravity then drag, position
                    v += Physics.gravity * 0.05f; v *= 0.999f; pos += v * 0.05f;
                    float h = ggm.World.GetHeightAt(pos.x, pos.z);
                    // t is not advanced on the breaking step, so t counts only the whole steps
                    // taken before the crossing.
                    if (pos.y <= h || pos.y < 0f) break;
                    t += 0.05f;
                }
                Add(ggm, pos, t + 20f);                       // the fall point
                // Comparing squared lengths against 900 avoids a square root. A laser spot within
                // 30 m of the fall point gets no observer of its own.
                if (lased && (laseWorld - pos).sqrMagnitude > 30f * 30f) Add(ggm, laseWorld, t + 20f);
                if (MzDbg.On) Log.Out("[PellavioAir] ground loaded for a bomb: free-fall point " + pos.ToString("F0") + " in " + t.ToString("F1") + " s" + (lased ? ", laser spot " + laseWorld.ToString("F0") : "") + " (" + list.Count + " observers)");
            }
            catch (Exception e) { Log.Warning("[PellavioAir] could not load the ground for a bomb: " + e.Message); }
        }

        private static void Add(GameManager gm, Vector3 world, float seconds)
        {
            // Expiry is measured with Time.time, which is scaled game time, starting from this
            // call.
            list.Add(new Obs { o = gm.AddChunkObserver(world, false, 3, -1), until = Time.time + seconds });
        }

        private void Update()
        {
            if (list.Count == 0) return;
            GameManager gm = GameManager.Instance;
            bool ok = gm != null && gm.World != null;
            // Walking backward lets RemoveAt drop an entry without skipping the one after it.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (!ok || Time.time >= list[i].until)
                {
                    // If the world is gone, every entry is dropped without a removal call. A
                    // removal that throws is ignored, and the entry is still dropped.
                    if (ok) { try { gm.RemoveChunkObserver(list[i].o); } catch { } }
                    list.RemoveAt(i);
                }
            }
        }
    }
}
