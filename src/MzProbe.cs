/*
 * Each frame this checks whether the local player rides a vehicle whose class name is in classes.
 * Once the same seat of the same vehicle has been held for three seconds, it captures that seat's
 * geometry a single time. LateUpdate handles the timing and the once-only rule, then calls Dump.
 * Dump gathers mesh pieces into parallel name, vertex and triangle lists, using Keep for vertices
 * near either hand and KeepNear for vertices near a set of body bones. It also builds a text
 * report of bone, IK property and Handle transforms, all in the vehicle model frame, then hands
 * everything to a thread-pool task that writes the OBJ and text files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using InControl;

namespace BriteNor
{
    // Diagnostic probe for sit poses. 3 seconds after the local player settles into a seat of
    // one of the listed vehicle classes it writes, under PellavioPoses: <class>_seat<n>.obj with
    // the player's skinned body meshes and the vehicle meshes near the hands,
    // <class>_seat<n>.txt with the bone, IK property and Handle positions expressed in the
    // vehicle local frame, and <class>_seat<n>_body.obj with the whole body and the vehicle
    // meshes near its main bones.
    [DefaultExecutionOrder(32150)]
    public class MzProbe : MonoBehaviour
    {
        /// <summary>
        /// Entity class names to watch, compared case-sensitively against
        /// EntityClass.entityClassName; an empty set means nothing is ever dumped.
        /// </summary>
        public HashSet<string> classes = new HashSet<string>();
        /// <summary>
        /// Keys already dumped while this component lives, so each class and seat pair is written
        /// at most once; the key is added before Dump runs, so a failed dump is not retried.
        /// </summary>
        readonly HashSet<string> done = new HashSet<string>();
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// -2 marks being outside a watched vehicle, so any real slot, even -1, counts as a change;
        /// lastVeh makes the same slot on another vehicle restart the timer too.
        /// </summary>
        int lastSeat = -2, lastVeh = -1;
        /// <summary>
        /// Time.time when the current slot and vehicle pair was first seen.
        /// </summary>
        float since;

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the system locale; e.g.
        /// (1, 0.5, -2) gives "1.00000 0.50000 -2.00000".
        /// </summary>
        static string F(Vector3 a) { return a.x.ToString("F5", Inv) + " " + a.y.ToString("F5", Inv) + " " + a.z.ToString("F5", Inv); }

        void LateUpdate()
        {
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal p = w != null ? w.GetPrimaryPlayer() : null;
            EntityVehicle v = p != null ? p.AttachedToEntity as EntityVehicle : null;
            // Leaving the vehicle or riding an unwatched class resets the slot, so the wait starts
            // over on the next entry.
            if (v == null || v.EntityClass == null || !classes.Contains(v.EntityClass.entityClassName))
            {
                lastSeat = -2;
                return;
            }
            int s = v.FindAttachSlot(p);
            // The first frame in a new seat or vehicle only records it and starts the clock, so
            // the dump needs the same pair to hold without a break.
            if (s != lastSeat || v.entityId != lastVeh)
            {
                lastSeat = s;
                lastVeh = v.entityId;
                since = Time.time;
                return;
            }
            string key = v.EntityClass.entityClassName + "_seat" + s;
            // A negative slot is never dumped; e.g. key "car_seat1" first seen at since = 10 fires
            // on the first frame with Time.time >= 13, then never again.
            if (s < 0 || done.Contains(key) || Time.time - since < 3f) return;
            done.Add(key);
            // Errors are only logged, so a failing dump never breaks the per-frame check.
            try { Dump(p, v, key); } catch (Exception e) { Log.Warning("[PellavioProbe:Core] " + e.Message); }
        }

        /// <summary>
        /// Depth-first preorder search that checks t itself first and returns the first transform
        /// named n, or null when none matches.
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

        void Dump(EntityPlayerLocal p, EntityVehicle v, string key)
        {
            // Local poses are expressed in the model transform ("M") frame.
            // Falls back to the vehicle transform.
            Transform mod = v.transform.Find("M") ?? v.transform;
            // Every saved position and direction goes through this matrix, so all outputs share
            // one frame that moves with the vehicle.
            Matrix4x4 w2l = mod.worldToLocalMatrix;

            Transform lh0 = Find(p.transform, "LeftHand"), rh0 = Find(p.transform, "RightHand");
            // Without both hand bones there is no region to cut, so nothing is written at all.
            if (lh0 == null || rh0 == null) return;
            Vector3 L = lh0.position, R = rh0.position;
            // Box centred between the hands, 1.6 in size (0.8 each way), used as a cheap prefilter
            // on vehicle renderer bounds.
            Bounds near = new Bounds((L + R) * 0.5f, Vector3.one * 1.6f);

            List<string> names0 = new List<string>();
            List<Vector3[]> verts0 = new List<Vector3[]>();
            List<int[]> tris0 = new List<int[]>();

            // One scratch mesh is reused for every bake and destroyed afterwards, so no Mesh is
            // left behind per renderer.
            Mesh baked = new Mesh();
            foreach (SkinnedMeshRenderer smr in p.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (smr.sharedMesh == null || !smr.enabled) continue;
                string nm = smr.name.ToLowerInvariant();
                // Only renderers whose name mentions hand, body, skin or arm go into the hands
                // OBJ.
                if (!(nm.Contains("hand") || nm.Contains("body") || nm.Contains("skin") || nm.Contains("arm"))) continue;
                smr.BakeMesh(baked, true);
                Vector3 sc = smr.transform.lossyScale;
                // BakeMesh with useScale true already applies the renderer's scale, so dividing
                // out lossyScale keeps it from being applied twice; L1 maps baked vertices to the
                // model frame, W1 to world space for the distance test.
                Matrix4x4 L1 = w2l * smr.transform.localToWorldMatrix * Matrix4x4.Scale(new Vector3(1f / sc.x, 1f / sc.y, 1f / sc.z));
                Matrix4x4 W1 = smr.transform.localToWorldMatrix * Matrix4x4.Scale(new Vector3(1f / sc.x, 1f / sc.y, 1f / sc.z));
                Keep("player_" + smr.name, baked.vertices, baked.triangles, W1, L1, L, R, 0.45f, names0, verts0, tris0);
            }
            UnityEngine.Object.Destroy(baked);

            int keptMeshes = 0;
            foreach (MeshFilter mf in v.GetComponentsInChildren<MeshFilter>(false))
            {
                // Meshes whose name starts with MzLod are skipped in both vehicle passes.
                if (mf.name.StartsWith("MzLod")) continue;
                Mesh m = mf.sharedMesh;
                Renderer rr = mf.GetComponent<Renderer>();
                // Meshes that are not readable are skipped, since their vertices and triangles
                // can't be read from script.
                if (m == null || rr == null || !rr.enabled || !m.isReadable) continue;
                Bounds ab = rr.bounds;
                // World-space renderer bounds reject distant meshes before the per-vertex test in
                // Keep.
                if (!ab.Intersects(near)) continue;
                Matrix4x4 L0 = w2l * mf.transform.localToWorldMatrix;
                Keep("veh_" + mf.name, m.vertices, m.triangles, mf.transform.localToWorldMatrix, L0, L, R, 0.45f, names0, verts0, tris0);
                // Counts meshes handed to Keep, even ones where Keep ends up keeping no vertex.
                keptMeshes++;
            }

            List<string> namesB = new List<string>();
            List<Vector3[]> vertsB = new List<Vector3[]>();
            List<int[]> trisB = new List<int[]>();
            List<Vector3> cs = new List<Vector3>();
            // Includes inactive transforms; each listed bone found adds its world position as a
            // centre for the body cut.
            foreach (Transform t2 in p.GetComponentsInChildren<Transform>(true))
            {
                string n = t2.name;
                if (n == "Hips" || n == "LeftLeg" || n == "RightLeg" || n == "LeftFoot" || n == "RightFoot" || n == "LeftToeBase"
                    || n == "RightToeBase" || n == "LeftHand" || n == "RightHand" || n == "LeftForeArm" || n == "RightForeArm"
                    || n == "Head" || n == "Spine2")
                    cs.Add(t2.position);
            }
            // With none of the listed bones present, the body OBJ is not produced.
            if (cs.Count > 0)
            {
                Mesh bakedB = new Mesh();
                // Every enabled skinned renderer is taken whole here, with no name or distance
                // filter.
                foreach (SkinnedMeshRenderer smr in p.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                {
                    if (smr.sharedMesh == null || !smr.enabled) continue;
                    smr.BakeMesh(bakedB, true);
                    Vector3 sc = smr.transform.lossyScale;
                    Matrix4x4 L1 = w2l * smr.transform.localToWorldMatrix * Matrix4x4.Scale(new Vector3(1f / sc.x, 1f / sc.y, 1f / sc.z));
                    Vector3[] local = bakedB.vertices;
                    Vector3[] v2 = new Vector3[local.Length];
                    for (int i = 0; i < local.Length; i++) v2[i] = L1.MultiplyPoint3x4(local[i]);
                    namesB.Add("player_" + smr.name);
                    vertsB.Add(v2);
                    trisB.Add(bakedB.triangles);
                }
                UnityEngine.Object.Destroy(bakedB);

                Vector3[] cpos = cs.ToArray();
                // A zero-size box at the first bone grown over the rest gives the tightest box
                // around all bones; Expand(1.2) adds 1.2 to its size, 0.6 per side.
                Bounds carea = new Bounds(cpos[0], Vector3.zero);
                foreach (Vector3 cp1 in cpos) carea.Encapsulate(cp1);
                carea.Expand(1.2f);
                foreach (MeshFilter cmf in v.GetComponentsInChildren<MeshFilter>(false))
                {
                    if (cmf.name.StartsWith("MzLod")) continue;
                    Mesh cm = cmf.sharedMesh;
                    Renderer crd = cmf.GetComponent<Renderer>();
                    if (cm == null || crd == null || !crd.enabled || !cm.isReadable) continue;
                    Bounds cb = crd.bounds;
                    if (!cb.Intersects(carea)) continue;
                    // Vehicle vertices within 0.5 of any listed bone are kept.
                    KeepNear("veh_" + cmf.name, cm.vertices, cm.triangles, cmf.transform.localToWorldMatrix, w2l * cmf.transform.localToWorldMatrix, cpos, 0.5f, namesB, vertsB, trisB);
                }
            }

            StringBuilder sb = new StringBuilder();
            // Header line: key, local time in sortable format, and how many vehicle meshes were
            // tested near the hands.
            sb.AppendLine(key + " time " + DateTime.Now.ToString("s") + " vehicle meshes " + keptMeshes);
            foreach (Transform t2 in p.GetComponentsInChildren<Transform>(true))
            {
                string n = t2.name.ToLowerInvariant();
                if (n.Contains("hand") || n.Contains("arm") || n.Contains("shoulder") || n.Contains("head") || n.Contains("spine") ||
                    n.Contains("neck") || n.Contains("hips") || n.Contains("leg") || n.Contains("foot") || n.Contains("toe"))
                {
                    // MultiplyVector ignores translation, so forward and up stay pure directions
                    // in the model frame while the position gets the full transform.
                    sb.AppendLine("  bone " + t2.name + " " + F(w2l.MultiplyPoint3x4(t2.position)) + " fwd " + F(w2l.MultiplyVector(t2.forward)) + " up " + F(w2l.MultiplyVector(t2.up)));
                }
            }
            DynamicProperties props = v.GetVehicle() != null ? v.GetVehicle().Properties : null;
            // Writes every key starting with IKHand or IKFoot from each property class, as
            // class.key = value.
            if (props != null)
                foreach (KeyValuePair<string, DynamicProperties> pc in props.Classes)
                    foreach (string pk in pc.Value.Values.Keys)
                        if (pk.StartsWith("IKHand") || pk.StartsWith("IKFoot"))
                            sb.AppendLine("  prop " + pc.Key + "." + pk + " = " + pc.Value.Values[pk]);
            // The first transform named Handle anywhere under the vehicle, found by the
            // depth-first search.
            Transform handle = Find(v.transform, "Handle");
            if (handle != null) sb.AppendLine("  Handle " + F(w2l.MultiplyPoint3x4(handle.position)) + " fwd " + F(w2l.MultiplyVector(handle.forward)) + " up " + F(w2l.MultiplyVector(handle.up)));

            string dir = Path.Combine(GameIO.GetUserGameDataDir(), "PellavioPoses");
            Directory.CreateDirectory(dir);
            string p1 = Path.Combine(dir, key + ".obj"), p2 = Path.Combine(dir, key + ".txt");
            string txt = sb.ToString();
            // Formatting and writing run on a thread-pool thread and only touch the lists and
            // strings built above, which Dump no longer changes after this point.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    StringBuilder o = new StringBuilder();
                    // OBJ face indices are 1-based and count across all objects in the file, so
                    // idx offsets each mesh by the vertices written before it; e.g. after a
                    // 100-vertex first mesh, the second mesh's vertex 0 is written as 101.
                    int idx = 1;
                    for (int m = 0; m < names0.Count; m++)
                    {
                        // Spaces are replaced so each object name stays a single token on its
                        // line.
                        o.Append("o ").Append(names0[m].Replace(' ', '_')).Append('\n');
                        foreach (Vector3 x in verts0[m]) o.Append("v ").Append(F(x)).Append('\n');
                        int[] t = tris0[m];
                        for (int i = 0; i < t.Length; i += 3)
                            o.Append("f ").Append(t[i] + idx).Append(' ').Append(t[i + 1] + idx).Append(' ').Append(t[i + 2] + idx).Append('\n');
                        idx += verts0[m].Length;
                    }
                    File.WriteAllText(p1, o.ToString());
                    File.WriteAllText(p2, txt);
                    // The body file is written only when the bone pass produced at least one mesh.
                    if (namesB.Count > 0)
                    {
                        StringBuilder o2 = new StringBuilder();
                        int idx2 = 1;
                        for (int m = 0; m < namesB.Count; m++)
                        {
                            o2.Append("o ").Append(namesB[m].Replace(' ', '_')).Append('\n');
                            foreach (Vector3 x in vertsB[m]) o2.Append("v ").Append(F(x)).Append('\n');
                            int[] t = trisB[m];
                            for (int i = 0; i < t.Length; i += 3)
                                o2.Append("f ").Append(t[i] + idx2).Append(' ').Append(t[i + 1] + idx2).Append(' ').Append(t[i + 2] + idx2).Append('\n');
                            idx2 += vertsB[m].Length;
                        }
                        File.WriteAllText(Path.Combine(dir, key + "_body.obj"), o2.ToString());
                    }
                }
                catch (Exception e) { Log.Warning("[PellavioProbe:Core] write: " + e.Message); }
            });
                    Log.Out("[PellavioProbe:Core] " + key + ": hands and " + keptMeshes.ToString() + " vehicle meshes near them written");
        }

        /// <summary>
        /// Same cut as Keep, but a vertex survives when it lies within R of any point in cs;
        /// vertices are tested in world space and stored in the model frame.
        /// </summary>
        static void KeepNear(string name, Vector3[] vs, int[] tr, Matrix4x4 toWorld, Matrix4x4 toM, Vector3[] cs, float R, List<string> names, List<Vector3[]> verts, List<int[]> tris)
        {
            int[] map = new int[vs.Length];
            List<Vector3> nv = new List<Vector3>();
            float R2 = R * R;
            for (int i = 0; i < vs.Length; i++)
            {
                Vector3 w = toWorld.MultiplyPoint3x4(vs[i]);
                bool near = false;
                for (int j = 0; j < cs.Length && !near; j++) near = (w - cs[j]).sqrMagnitude <= R2;
                if (!near) { map[i] = -1; continue; }
                map[i] = nv.Count;
                nv.Add(toM.MultiplyPoint3x4(vs[i]));
            }
            // Nothing is added when no vertex survives, so the three lists always grow together
            // and stay index-aligned.
            if (nv.Count == 0) return;
            List<int> nt = new List<int>();
            // A triangle is kept only when all three corners survive, remapped to the compacted
            // indices; leftover indices that don't form a full triple are ignored.
            for (int i = 0; i + 2 < tr.Length; i += 3)
            {
                int a = map[tr[i]], b = map[tr[i + 1]], c = map[tr[i + 2]];
                if (a >= 0 && b >= 0 && c >= 0) { nt.Add(a); nt.Add(b); nt.Add(c); }
            }
            names.Add(name);
            verts.Add(nv.ToArray());
            tris.Add(nt.ToArray());
        }

        /// <summary>
        /// Keeps the part of a mesh within R of point a or point b; map holds each original
        /// vertex's new index or -1, e.g. with 4 vertices where only vertex 1 is dropped, map is
        /// [0,-1,1,2], triangle (0,2,3) becomes (0,1,2) and triangle (0,1,2) is dropped.
        /// </summary>
        static void Keep(string name, Vector3[] vs, int[] tr, Matrix4x4 toWorld, Matrix4x4 toM, Vector3 a, Vector3 b, float R,
            List<string> names, List<Vector3[]> verts, List<int[]> tris)
        {
            int[] map = new int[vs.Length];
            List<Vector3> nv = new List<Vector3>();
            float R2 = R * R;
            for (int i = 0; i < vs.Length; i++)
            {
                Vector3 w = toWorld.MultiplyPoint3x4(vs[i]);
                // Squared distances avoid a square root per vertex; a vertex is dropped only when
                // it is farther than R from both points.
                if ((w - a).sqrMagnitude > R2 && (w - b).sqrMagnitude > R2) { map[i] = -1; continue; }
                map[i] = nv.Count;
                nv.Add(toM.MultiplyPoint3x4(vs[i]));
            }
            if (nv.Count == 0) return;
            List<int> nt = new List<int>();
            for (int i = 0; i + 2 < tr.Length; i += 3)
            {
                int x = map[tr[i]], y = map[tr[i + 1]], z = map[tr[i + 2]];
                if (x >= 0 && y >= 0 && z >= 0) { nt.Add(x); nt.Add(y); nt.Add(z); }
            }
            names.Add(name);
            verts.Add(nv.ToArray());
            tris.Add(nt.ToArray());
        }
    }

}
