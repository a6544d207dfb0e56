/*
 * Fits a hand grip to the steering wheel and drives it through MzGripCore while the local player
 * sits in slot 0 of a listed vehicle class. LateUpdate resets all state when the vehicle or player
 * changes. It waits at least half a second, and up to 4 s for the steering to centre, then calls
 * Init once. Init picks the wheel mesh, reads the steering axis, fits the rim and arm bones, and
 * StartField hands nearby cabin triangles to a worker thread. Afterwards core.Step runs every
 * frame, and any failure stops the component until the seat or player changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace BriteNor
{
    // Puts the driver's hands on the steering wheel of the listed vehicle classes. The wheel
    // is the largest readable steering mesh of the vehicle, its turning axis comes from the
    // steering part, the grip is worked out by MzGripCore, and the cabin around the arms is
    // sampled on a worker thread.
    [UnityEngine.DefaultExecutionOrder(32000)]
    public class MzGrip : MonoBehaviour
    {
        public HashSet<string> classes = new HashSet<string>();
        EntityVehicle veh;
        EntityPlayerLocal ply;
        MzGripCore core;
        bool ready, failed;
        float since, nextLog;
        int logs;
        /// <summary>
        /// Depth-first search of t and its descendants for an exact name; the first match wins.
        /// </summary>
        static Transform Find(Transform t, string n) { if (t.name == n) return t; for (int i = 0; i < t.childCount; i++) { Transform r = Find(t.GetChild(i), n); if (r != null) return r; } return null; }

        void LateUpdate()
        {
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal pl = w != null ? w.GetPrimaryPlayer() : null;
            EntityVehicle v = pl != null ? pl.AttachedToEntity as EntityVehicle : null;
            // Anything but slot 0 of a listed class, or a class whose name contains F117, counts
            // as no vehicle.
            if (v != null && (v.EntityClass == null || !classes.Contains(v.EntityClass.entityClassName) || v.EntityClass.entityClassName.Contains("F117") || v.FindAttachSlot(pl) != 0)) v = null;
            // A change of vehicle or player drops core and restarts the wait, so a new seat is
            // fitted from scratch.
            if (v != veh || pl != ply)
            {
                veh = v; ply = pl;
                ready = false; failed = false; since = Time.time; logs = 0; core = null;
            }
            if (veh == null || failed) return;
            if (!ready)
            {
                if (Time.time - since < 0.5f) return;
                Vehicle vv = veh.GetVehicle();
                // Waits while the wheel is turned more than 3 % so the head position taken into
                // wheel space in Init is read near centre; after 4 s it goes ahead anyway.
                if (vv != null && Mathf.Abs(vv.CurrentSteeringPercent) > 0.03f && Time.time - since < 4f) return;
                try { ready = Init(); } catch (Exception e) { Log.Warning("[PellavioGrip:Core] " + e.Message); ready = false; }
                // A failed Init is not retried until the vehicle or player changes.
                if (!ready) { failed = true; return; }
            }
            // Unity's null check catches a wheel transform destroyed after Init.
            if (core.wheel == null) { failed = true; return; }
            core.Step();
            // At most two progress lines, 5 s apart.
            if (Time.time >= nextLog && logs < 2)
            {
                nextLog = Time.time + 5f; logs++;
                Log.Out("[PellavioGrip:Core] " + core.LogLine() + ", fingers searched " + core.wrapSolves + " of " + (core.wrapSolves + core.wrapHits) + " frames, grip searched " + core.planRuns + " of " + (core.planRuns + core.planSkips) + " arm-frames");
            }
        }

        bool Init()
        {
            // The child named M, or else the vehicle root, is the frame the interior field is
            // sampled in.
            Transform M = veh.transform.Find("M") ?? veh.transform;
            Transform head = Find(ply.transform, "Head");
            if (head == null) return false;
            MeshFilter best = null; int bestV = 0;
            // The wheel is the readable mesh whose name contains steer but not mirror and has the
            // most vertices; MzLod meshes are skipped.
            foreach (MeshFilter mf in veh.GetComponentsInChildren<MeshFilter>(false))
            {
                if (mf.name.StartsWith("MzLod")) continue;
                if (mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                string lc = mf.name.ToLowerInvariant();
                if (lc.Contains("steer") && !lc.Contains("mirror") && mf.sharedMesh.vertexCount > bestV) { best = mf; bestV = mf.sharedMesh.vertexCount; }
            }
            if (best == null) { Log.Out("[PellavioGrip:Core] " + veh.EntityClass.entityClassName + ": no readable steering-wheel mesh, the game's hand pose is kept"); return false; }
            core = new MzGripCore { root = ply.transform, M = M, wheel = best.transform, cls = veh.EntityClass.entityClassName };
            Vector3 axis = Vector3.zero;
            try
            {
                Vehicle vv = veh.GetVehicle();
                List<VehiclePart> parts = vv != null ? vv.GetParts() : null;
                if (parts != null)
                {
                    foreach (VehiclePart pt in parts)
                    {
                        VPSteering ps = pt as VPSteering;
                        if (ps == null || ps.steeringJoint == null) continue;
                        // Uses the steering part whose joint is the wheel or one of its ancestors.
                        if (best.transform != ps.steeringJoint && !best.transform.IsChildOf(ps.steeringJoint)) continue;
                        // steerAngles gives the turn direction in joint space, or up when it is
                        // zero, carried into wheel space; with no matching part, axis stays zero.
                        Vector3 d = ps.steerAngles.sqrMagnitude > 0 ? ps.steerAngles.normalized : Vector3.up;
                        axis = best.transform.InverseTransformDirection(ps.steeringJoint.TransformDirection(d));
                        break;
                    }
                }
            }
            catch (Exception e) { Log.Out("[PellavioGrip:Core] steering axis not read: " + e.Message); }
            int[] tris = null;
            // If the triangles cannot be read, Fit gets null.
            try { tris = best.sharedMesh.triangles; } catch { tris = null; }
            // The head is passed in the wheel's local space, like the vertices.
            if (!core.Fit(best.sharedMesh.vertices, best.transform.InverseTransformPoint(head.position), axis, tris)) { Log.Out("[PellavioGrip:Core] " + core.cls + ": rim fit failed"); return false; }
            if (!core.Init()) { Log.Out("[PellavioGrip:Core] arm bones not found"); return false; }
            Log.Out("[PellavioGrip:Core] " + core.ShapeLine());
            Log.Out("[PellavioGrip:Core] " + core.cls + ": wheel " + best.name + " rim r " + (core.rc * 100).ToString("F1") + " cm, tube " + (core.tube * 100).ToString("F1") + " cm, finger chains " + core.L.chains.Count + "/" + core.R.chains.Count + ", rest pose " + (core.L.bind && core.R.bind ? "read" : "missing"));
            StartField(M, best.transform);
            return true;
        }

        /// <summary>
        /// Builds a box in M's space around both upper-arm bones and the rim point cL, padded 35 cm
        /// sideways, 45 cm below and 30 cm above, fore and aft. Its eight corners are wrapped in a
        /// world axis-aligned box, so a rotated M cannot cut it short.
        /// </summary>
        void StartField(Transform M, Transform wheel)
        {
            Matrix4x4 toM = M.worldToLocalMatrix;
            Vector3 a = toM.MultiplyPoint3x4(core.L.up.position), c = toM.MultiplyPoint3x4(core.R.up.position);
            Vector3 b = toM.MultiplyPoint3x4(wheel.TransformPoint(core.cL));
            Vector3 mn = Vector3.Min(Vector3.Min(a, c), b) - new Vector3(0.35f, 0.45f, 0.3f);
            Vector3 mx = Vector3.Max(Vector3.Max(a, c), b) + new Vector3(0.35f, 0.3f, 0.3f);
            Matrix4x4 toW = M.localToWorldMatrix;
            Bounds box = new Bounds(toW.MultiplyPoint3x4(mn), Vector3.zero);
            for (int i = 0; i < 8; i++) box.Encapsulate(toW.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
            var jobs = new List<KeyValuePair<Vector3[], int[]>>();
            int total = 0;
            foreach (MeshFilter mf in veh.GetComponentsInChildren<MeshFilter>(false))
            {
                // MzLod meshes are skipped, except MzLod1 when MzMesh.NotReadable holds for its
                // parent.
                if (mf.name.StartsWith("MzLod") && (mf.name != "MzLod1" || !MzMesh.NotReadable(mf.transform.parent))) continue;
                Mesh me = mf.sharedMesh;
                Renderer r = mf.GetComponent<Renderer>();
                if (me == null || r == null || !r.enabled || !me.isReadable) continue;
                if (!r.bounds.Intersects(box)) continue;
                // The wheel and its children are left out of the field.
                if (mf.transform == wheel || mf.transform.IsChildOf(wheel)) continue;
                // Vertices are moved into M's space here on the main thread, so the worker only
                // sees plain arrays.
                Matrix4x4 ms = toM * mf.transform.localToWorldMatrix;
                Vector3[] src = me.vertices;
                Vector3[] w = new Vector3[src.Length];
                for (int i = 0; i < src.Length; i++) w[i] = ms.MultiplyPoint3x4(src[i]);
                int[] tr = me.triangles;
                jobs.Add(new KeyValuePair<Vector3[], int[]>(w, tr)); total += tr.Length / 3;
            }
            // The worker keeps this core even if the field is replaced by a seat change.
            MzGripCore c2 = core;
            // Exceptions on the worker are logged, not thrown.
            ThreadPool.QueueUserWorkItem(_ => { try { c2.SampleField(jobs, mn, mx); } catch (Exception e) { Log.Warning("[PellavioGrip:Core] interior field: " + e.Message); } });
            Log.Out("[PellavioGrip:Core] " + core.cls + ": interior field from " + jobs.Count + " meshes (" + total + " triangles), box " + mn.ToString("F2") + " .. " + mx.ToString("F2"));
        }

    }
}
