/*
 * Lets the local player lean out of a listed car's side window or off a motorbike's pillion seat,
 * and then puts everything back. Update tracks the vehicle and seat the player is in. For cars it
 * starts a plan on a thread-pool worker, and the lean key starts a state machine that Tick
 * advances every frame: 0 idle, 1 glass going down, 2 camera moving out, 3 out and aiming, 4
 * moving back in, 5 glass coming up. While the player leans, the vehicle action set is removed so
 * the keys reach the weapon, Aim clamps the view, and LateUpdate places the camera between the
 * saved inside and outside eye points. Window panes are split off the body mesh and rebuilt as
 * they drop, and Done puts the original meshes back. After the player is back in, KeepPose holds
 * the seat pose and body transforms for two more seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;


namespace BriteNor
{
    /// <summary>
    /// A high execution order runs this after scripts with a lower order, so the camera position
    /// set in LateUpdate is the one that holds for the frame.
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(32200)]
    public class MzLean : MonoBehaviour
    {
        /// <summary>
        /// One window pane split off a body mesh. orig is the mesh to put back, cut is the body
        /// without the pane, and gm is the pane mesh rebuilt while it slides, drawn by go. v0 holds
        /// the rest vertices. h0 holds their car-space heights above the sill, and thr is the
        /// lowest of those heights, never above zero. dirL is car down in the filter's local space,
        /// and room is the drop limit used by the fallback path. n0, u0 and t0 are null when the
        /// source had no full array of that attribute.
        /// </summary>
        class Pane
        {
            public MeshFilter mf;
            public Mesh orig, cut, gm;
            public GameObject go;
            public Vector3 dirL;
            public Vector3[] v0, vw;
            public float[] room, h0;
            public float thr;
            public Vector3[] n0;
            public Vector2[] u0;
            public Vector4[] t0;
            public int[][] sub;
        }

        /// <summary>
        /// True from Begin until RestorePlayer or Done; it is static, so other code can read it
        /// without this instance.
        /// </summary>
        public static bool Active;
        /// <summary>
        /// Whether a lean can start right now: a bike always can, a car only after its plan
        /// finished with core.ok set.
        /// </summary>
        public static bool Possible;
        /// <summary>
        /// Vehicle class names allowed to lean; Update treats any vehicle whose class is not in the
        /// set as if the player were not seated.
        /// </summary>
        public HashSet<string> classes = new HashSet<string>();
        static readonly HashSet<string> NoLean = new HashSet<string> { "mzLamboFerzor", "mzLamboEgoista" };
        /// <summary>
        /// Starts at -2, which no attach slot or the -1 "no vehicle" value matches, so the first
        /// Update always takes the reset branch.
        /// </summary>
        int seat = -2;
        EntityVehicle veh;
        EntityPlayerLocal ply;
        bool bike;
        /// <summary>
        /// Time of the last seat change; a car plan starts only once a second has passed since
        /// then.
        /// </summary>
        float since;
        /// <summary>
        /// Written by the worker thread and logged once by Update after planReady is seen.
        /// </summary>
        string planLine = "";
        MzLeanCore core;
        /// <summary>
        /// Volatile because the worker thread writes these flags while Update reads them on the
        /// main thread.
        /// </summary>
        volatile bool planReady, planBusy;
        bool planLogged;
        Transform M;
        /// <summary>
        /// t is camera progress from 0 (inside) to 1 (outside) and glassT is glass progress from 0
        /// (up) to 1 (down). side is +1 for right and -1 for left in car space, and sideNow is the
        /// bike's smoothed side.
        /// </summary>
        float t, glassT, side, sideNow;
        int state;
        /// <summary>
        /// Both points are in the local space of M, so they follow the vehicle as it moves.
        /// </summary>
        Vector3 eyeIn, eyeOut;
        /// <summary>
        /// KeepPose runs from Update while Time.time is below this.
        /// </summary>
        float poseUntil;
        bool wasFP, actionsOff, outHand, wantIn, waitNoted;
        float wantInSince, noteUntil;
        GUIStyle st;
        /// <summary>
        /// Set to -1 so that the first pane update always happens, because glassT is never
        /// negative.
        /// </summary>
        float glassShown = -1f;
        /// <summary>
        /// -1 means the camera's near clip plane has not been saved yet.
        /// </summary>
        float nearSaved = -1f;
        readonly List<Pane> panes = new List<Pane>();
        /// <summary>
        /// Filled in the same order as core.src in StartPlan, so a source index from the plan picks
        /// the matching filter here.
        /// </summary>
        readonly List<MeshFilter> srcMf = new List<MeshFilter>();
        /// <summary>
        /// Glass travel time in seconds, the longest wait in seconds for a reload before going back
        /// in, the half-width in degrees of the blocked bike cone ahead, and the bike's side-swing
        /// time in seconds.
        /// </summary>
        const float GlassTime = 0.6f, MaxWait = 4f, cone = 20f, SwingTime = 0.35f;

        //: the glass slides down and whatever falls below its own lowest point is clipped off, so it sinks into the door
        static void SlidePane(Pane p, float d)
        {
            // The mesh is rebuilt from the rest data on every call, so d is the total drop, not a
            // step since the last call.
            List<Vector3> V = new List<Vector3>(), N = new List<Vector3>();
            List<Vector2> U = new List<Vector2>();
            List<Vector4> T = new List<Vector4>();
            // An attribute is carried over only when the pane holds one value per vertex;
            // otherwise it is left off the rebuilt mesh.
            bool hn = p.n0 != null && p.n0.Length == p.v0.Length;
            bool hu = p.u0 != null && p.u0.Length == p.v0.Length;
            bool ht = p.t0 != null && p.t0.Length == p.v0.Length;
            List<int>[] outSub = new List<int>[p.sub.Length];
            List<int> poly = new List<int>(4);
            int[] corner = new int[3];
            // Makes a new vertex at fraction f from i to j and moves it down by d; vert(a, a, 0)
            // simply copies a. No vertex is shared between triangles, so each triangle adds up to
            // four vertices.
            Func<int, int, float, int> vert = (i, j, f) =>
            {
                V.Add(Vector3.Lerp(p.v0[i], p.v0[j], f) + p.dirL * d);
                if (hn) N.Add(Vector3.Lerp(p.n0[i], p.n0[j], f).normalized);
                if (hu) U.Add(Vector2.Lerp(p.u0[i], p.u0[j], f));
                if (ht) T.Add(Vector4.Lerp(p.t0[i], p.t0[j], f));
                return V.Count - 1;
            };
            for (int s = 0; s < p.sub.Length; s++)
            {
                int[] tri = p.sub[s];
                List<int> keep = new List<int>(tri.Length);
                outSub[s] = keep;
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    corner[0] = tri[i]; corner[1] = tri[i + 1]; corner[2] = tri[i + 2];
                    poly.Clear();
                    for (int c = 0; c < 3; c++)
                    {
                        int a = corner[c], b = corner[(c + 1) % 3];
                        // ha and hb are heights above the cut line after the drop. For example,
                        // with h0 = 0.3, thr = -0.05 and d = 0.2, ha is 0.15 and the corner is
                        // kept; with d = 0.4, ha is -0.05 and the corner is clipped.
                        float ha = p.h0[a] - d - p.thr, hb = p.h0[b] - d - p.thr;
                        if (ha >= 0f) poly.Add(vert(a, a, 0f));
                        // When an edge crosses the cut, f = ha / (ha - hb) puts the new point
                        // where the height is zero. For ha = 0.1 and hb = -0.3, f is 0.25.
                        if (ha >= 0f != hb >= 0f) poly.Add(vert(a, b, ha / (ha - hb)));
                    }
                    // Fans the clipped polygon of three or four points into triangles; with fewer
                    // than three points the triangle lies wholly below the cut and nothing is
                    // kept.
                    for (int c = 1; c + 1 < poly.Count; c++) { keep.Add(poly[0]); keep.Add(poly[c]); keep.Add(poly[c + 1]); }
                }
            }
            Mesh g = p.gm;
            g.Clear();
            // 16-bit indexes cannot address more than 65535 vertices, so large meshes switch to
            // 32-bit indexes before the vertices are set.
            if (V.Count > 65000) g.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            g.SetVertices(V);
            if (hn) g.SetNormals(N);
            if (hu) g.SetUVs(0, U);
            if (ht) g.SetTangents(T);
            // The submesh count matches the source, so each submesh keeps lining up with its
            // material.
            g.subMeshCount = p.sub.Length;
            for (int s = 0; s < p.sub.Length; s++) g.SetTriangles(outSub[s], s);
            g.RecalculateBounds();
        }

        /// <summary>
        /// Depth-first search that returns the first transform with the exact name, checking a node
        /// before its children, or null when none matches.
        /// </summary>
        static Transform FindDeep(Transform t, string n)
        {
            if (t.name == n) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = FindDeep(t.GetChild(i), n);
                if (f != null) return f;
            }
            return null;
        }

        void Update()
        {
            // Each link is checked for null, and a missing world, player or vehicle leaves v null.
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal p = w != null ? w.GetPrimaryPlayer() : null;
            EntityVehicle v = p != null ? p.AttachedToEntity as EntityVehicle : null;
            // Vehicles with no class, a class outside classes, or a class name containing "F117"
            // count as no vehicle.
            if (v != null && (v.EntityClass == null || !classes.Contains(v.EntityClass.entityClassName) || v.EntityClass.entityClassName.Contains("F117"))) v = null;
            int s = v != null ? v.FindAttachSlot(p) : -1;
            // Any change of vehicle, player or seat ends a running lean and drops the old plan;
            // setting core to null lets StartPlan run again for the new seat.
            if (v != veh || p != ply || s != seat)
            {
                if (state != 0) EndNow("left the seat");
                // Clears the saved body transforms so that KeepBody never puts back transforms
                // that belong to another seat.
                tfSaved = false;
                veh = v; ply = p; seat = s; since = Time.time; core = null; planReady = false; planLogged = false; Possible = false; srcMf.Clear();
                bike = v is EntityMotorcycle;
            }
            // Runs before the seat checks below, so the pose is still held for its two seconds
            // even when the seat no longer qualifies.
            if (state == 0 && Time.time < poseUntil) KeepPose();
            // Slot 0 and the -1 "not attached" value never lean.
            if (veh == null || ply == null || seat < 1)
            {
                Possible = false;
                return;
            }

            // The gunner slot reported by MzTurret is excluded.
            if (MzTurret.IsGunner(veh, seat))
            {
                Possible = false; return;          //: gunner looks sideways with the turret
            }

            if (!bike && NoLean.Contains(veh.EntityClass.entityClassName))
            {
                // core is set only so that the line is logged once and StartPlan never runs for
                // this seat; core.ok stays unset, so no lean is offered.
                if (core == null) { core = new MzLeanCore(); Log.Out("[PellavioLean:Core] " + veh.EntityClass.entityClassName + " seat " + (seat + 1) + ": no lean out (canopy, no door window)"); }
                Possible = false;
                return;
            }

            // Every car-space point in this class is in the space of the child named "M", or of
            // the vehicle root when there is none.
            M = veh.transform.Find("M") ?? veh.transform;
            // The plan starts once per seating, one second after the player sat down.
            if (!bike && core == null && Time.time - since > 1f) StartPlan();
            if (planReady && !planLogged) { planLogged = true; Log.Out("[PellavioLean:Core] " + planLine); }
            // Bikes need no plan; cars need a finished plan that succeeded.
            Possible = bike || (planReady && core != null && core.ok);

            LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(ply);
            // A missing UI, an open modal window or active text input all count as a menu: the key
            // is ignored and Tick skips aiming and keys.
            bool menu = ui == null || ui.windowManager == null || ui.windowManager.IsModalWindowOpen() || ui.windowManager.IsInputActive();
            // While leaning, the key only asks to go back in, and only in states 1 to 3; Tick
            // decides when the return actually starts.
            if (!menu && MzIn.KeyDown(KeyCode.V, MzKeys.Lean))
            {
                if (state == 0)
                {
                    if (Possible) Begin(ui);
                    else Note(bike ? "cannot lean out here" : planReady ? "no lean out: " + (core != null ? core.why : "") : "measuring the window...");
                }
                else if (state <= 3) { wantIn = true; wantInSince = Time.time; }
            }
            if (state != 0) Tick(ui, menu);
        }

        //: read the car's meshes into car space, then plan the lean on a worker thread
        void StartPlan()
        {
            // cls labels the log lines and failure messages for this car and seat.
            core = new MzLeanCore { cls = veh.EntityClass.entityClassName + " seat " + (seat + 1) };
            planReady = false;
            planBusy = true;

            Transform head = FindDeep(ply.transform, "Head");
            // Without a head bone the plan fails at once, with planReady set so that Update logs
            // the reason and shows it on the next key press.
            if (head == null) { core.why = "no head bone"; planReady = true; planBusy = false; return; }
            // The eye is taken as 7 cm up and 9 cm forward of the head bone, in car space; Begin
            // uses the same offsets for eyeIn.
            Vector3 eyeM = M.InverseTransformPoint(head.position + M.up * 0.07f + M.forward * 0.09f);
            // Everything the worker needs is turned into plain arrays and matrices here on the
            // main thread, and the worker then touches no Unity objects.
            Matrix4x4 w2m = M.worldToLocalMatrix;

            int tris = 0;
            foreach (MeshFilter mf in veh.GetComponentsInChildren<MeshFilter>(false))
            {
                // Filters whose names start with "MzLod" are skipped. The one exception is
                // "MzLod1", which is kept only when MzMesh.NotReadable returns true for its
                // parent.
                if (mf.name.StartsWith("MzLod") && (mf.name != "MzLod1" || !MzMesh.NotReadable(mf.transform.parent))) continue;
                Mesh m = mf.sharedMesh;
                Renderer r = mf.GetComponent<Renderer>();
                // Skips disabled renderers, unreadable meshes and the pane objects this class adds
                // itself, so a plan never reads a sliding pane.
                if (m == null || r == null || !r.enabled || !m.isReadable || mf.gameObject.name.StartsWith("MzLeanGlass")) continue;
                Vector3[] lv;
                // If reading the vertices throws, the whole mesh is left out.
                try { lv = m.vertices; }
                catch { continue; }
                Matrix4x4 local = w2m * mf.transform.localToWorldMatrix;               //: put the body points in car local space
                Vector3[] V = new Vector3[lv.Length];
                for (int i = 0; i < lv.Length; i++) V[i] = local.MultiplyPoint3x4(lv[i]);

                Material[] mats = r.sharedMaterials;
                int subs = m.subMeshCount;
                int[][] tri = new int[subs][];
                bool[] isGlass = new bool[subs];
                for (int s = 0; s < subs; s++)
                {
                    try { tri[s] = m.GetTriangles(s); }
                    catch { tri[s] = new int[0]; }
                    Material mat = s < mats.Length ? mats[s] : null;
                    tris += tri[s].Length / 3;
                    // A submesh counts as glass when its render queue is 2900 or above, its
                    // material name contains "glass", or its color alpha is below 0.9. For
                    // example, a material with alpha 0.5 counts as glass.
                    bool glass = mat != null && (mat.renderQueue >= 2900 || mat.name.ToLowerInvariant().Contains("glass") || (mat.HasProperty("_Color") && mat.color.a < 0.9f));
                    if (glass && mf.name == "MzLod1") tri[s] = new int[0];          //: the low poly copy gives no glass
                    // Only glass on meshes other than "MzLod1" can be chosen as a pane.
                    isGlass[s] = mf.name != "MzLod1" && glass;
                }
                // core.src and srcMf are always added to together, so their indexes match;
                // MakePanes depends on this.
                core.src.Add(new MzLeanCore.Src { v = V, sub = tri, glass = isGlass, name = mf.gameObject.name });
                srcMf.Add(mf);
            }

            // The worker works on its own reference cc and the triangle count copied into total.
            MzLeanCore cc = core;
            int total = tris;      //: triangles read off the model, to show where the time goes
            // Any exception inside Plan is caught and turned into a failed plan with a reason, so
            // the worker never throws.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string line;
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    cc.Plan(eyeM);
                    line = cc.Line() + " (" + total + " triangles read, " + sw.ElapsedMilliseconds + " ms)";
                }
                catch (Exception ex)
                {
                    cc.ok = false; cc.why = "plan failed: " + ex.Message;
                    line = cc.cls + ": " + cc.why;
                }

                // Set after planLine is written, so when Update sees planReady the line is already
                // there to log. A plan for an earlier seating leaves both alone.
                if (core == cc) { planLine = line; planReady = true; }
                planBusy = false;
            });
        }

        // ==================================================================
        // lean out and back in

        void Begin(LocalPlayerUI ui)
        {
            // Without a head bone nothing starts and state stays 0.
            Transform head = FindDeep(ply.transform, "Head");
            if (head == null) return;
            // eyeIn is measured now rather than at plan time, so the camera starts from where the
            // head actually is.
            eyeIn = M.InverseTransformPoint(head.position + M.up * 0.07f + M.forward * 0.09f);
            // -1 means the seat pose could not be read; KeepPose then relies only on
            // vehiclePoseMode.
            try { poseSaved = ply.emodel != null && ply.emodel.avatarController != null ? ply.emodel.avatarController.GetVehicleAnimation() : -1; }
            catch { poseSaved = -1; }
            SaveBody();

            if (bike)
            {
                //: pillion: eye goes up and out to the side he looks at, aim all round but 20 deg either side of ahead
                Transform eye = ply.playerCamera != null ? ply.playerCamera.transform : null;
                // The lean goes to whichever side the camera faces, judged by the dot product with
                // the car's right; with no camera it goes right.
                float rs = eye != null ? Vector3.Dot(eye.forward, M.right) : 1f;
                side = rs >= 0f ? 1f : -1f;
                sideNow = side;
                // Offsets are in car space: 20 cm up, 30 cm to the side and 3 cm forward.
                // LateUpdate recomputes this target each frame with sideNow.
                eyeOut = eyeIn + Vector3.up * 0.20f + Vector3.right * (0.30f * side) + Vector3.forward * 0.03f;
                Log.Out("[PellavioLean:Core] " + veh.EntityClass.entityClassName + " pillion: leaning to the " + (side > 0 ? "right" : "left") + ", eye up 20 cm and out 30 cm, aim all round but 20 deg either side of ahead (seat pose " + poseSaved + ")");
                state = 2; t = 0f;
                // A bike has no glass, so glassT starts at 1 and state 2 moves the camera at once.
                glassT = 1f;
            }
            else
            {
                // The car takes its side and outside eye point from the finished plan.
                side = core.side;
                eyeOut = core.eye;
                MakePanes();
                // If no pane could be made, the glass stage is skipped.
                state = panes.Count > 0 ? 1 : 2;
                t = 0f;
                glassT = 0f;
            }

            // Remembered so that RestorePlayer can bring back third person if the player was in
            // it.
            wasFP = ply.bFirstPersonView;

            //: first person, hands out and the look turned to the side
            actionsOff = false;
            Controls(ui);
            try { ply.SetFirstPersonView(true, false); }
            catch (Exception ex) { Log.Warning("[PellavioLean:Core] first person: " + ex.Message); }
            try
            {
                // A holstered hand is drawn, and outHand records this so that RestorePlayer can
                // set Passenger mode back.
                if (ply.Hand != null && ply.Hand.IsHolstered) { ply.Hand.SelectHoldingMode(Hand.HoldingMode.Default, 0f); outHand = true; }
            }
            catch (Exception ex) { Log.Warning("[PellavioLean:Core] held item: " + ex.Message); }
 
            vp_FPCamera fp = ply.vp_FPCamera;
            if (fp != null)
            {
                // Turns the view straight out of the window: with the car at yaw 30 and side -1,
                // the yaw becomes -60, which is 300 degrees.
                fp.Yaw = M.eulerAngles.y + 90f * side;
                fp.Pitch = 0f;
            }
     
            Active = true;
            Note("V: back in");
        }

        void Tick(LocalPlayerUI ui, bool menu)
        {
            float dt = Time.deltaTime;
            // In state 1 the glass runs from 0 to 1 over GlassTime (0.6 s), and only then does the
            // camera move.
            if (state == 1)
            {
                glassT = Mathf.MoveTowards(glassT, 1f, dt / GlassTime);      //: down first, then out
                if (glassT >= 1f) state = 2;
            }
            else if (state == 2)
            {
                // The camera moves out over 0.45 s and stays in state 3 until the player asks to
                // go back in.
                t = Mathf.MoveTowards(t, 1f, dt / 0.45f);
                if (t >= 1f)
                {
                    state = 3;
                }
            }
            else if (state == 4)
            {
                // The camera comes back over 0.4 s. The player is then restored, and the glass
                // goes up in state 5 if there are panes; otherwise everything ends at once.
                t = Mathf.MoveTowards(t, 0f, dt / 0.4f);
                if (t <= 0f) { RestorePlayer(); state = panes.Count > 0 ? 5 : 0; if (state == 0) Done(); }
            }

            // The return waits while a reload, item action or hand switch is running, but no
            // longer than MaxWait after the press. For example, with the key pressed at 10 s and a
            // reload still running at 14 s, the return starts anyway.
            if (wantIn && state >= 1 && state <= 3)
            {
                Inventory inv = ply.inventory;
                bool busy = false;
                // If a check throws, busy stays false and the return goes ahead.
                try { busy = ply.IsReloading() || (inv != null && (inv.IsHoldingItemActionRunning() || inv.IsHandSwitching())); }
                catch { }
                if (busy && Time.time - wantInSince < MaxWait) { if (!waitNoted) { waitNoted = true; Note("finishing the reload..."); } }
                else
                {
                    wantIn = false;
                    waitNoted = false;
                    // Aiming stops and the vehicle keys come back before state 4, while the camera
                    // is still moving in.
                    try { ply.AimingGun = false; }
                    catch { }
                    ControlsBack();
                    state = 4;
                }
            }
            else if (state == 5)
            {
                // State 5 raises the glass over 0.6 s, and Done then puts the original meshes
                // back.
                glassT = Mathf.MoveTowards(glassT, 0f, dt / GlassTime);
                if (glassT <= 0f) { Done(); return; }
            }

            //: glass: the vertices drop
            if (panes.Count > 0 && core != null && glassT != glassShown)
            {
                glassShown = glassT;
                // The drop is eased: at glassT 0.5, SmoothStep gives 0.5, which is half of
                // core.drop.
                float d = core.drop * Mathf.SmoothStep(0f, 1f, glassT);
                foreach (Pane p in panes)
                {
                    if (p.gm == null) continue;
                    if (p.sub != null)
                    {
                        // On success, continue skips the fallback for this pane.
                        try { SlidePane(p, d); continue; }
                        catch (Exception ex)
                        {
                            Log.Warning("[PellavioLean:Core] window slide: " + ex.Message);
                            // After a failure, sub is cleared so that this pane uses the fallback
                            // for the rest of the lean.
                            p.sub = null;
                        }
                    }
                    // Fallback: each vertex moves down by d but never farther than its height
                    // above the sill, so the glass squashes at the sill instead of being cut. For
                    // room 0.1 and d 0.3, the vertex moves 0.1.
                    for (int i = 0; i < p.v0.Length; i++) p.vw[i] = p.v0[i] + p.dirL * Mathf.Min(d, p.room[i]);
                    p.gm.vertices = p.vw;
                    p.gm.RecalculateBounds();
                }
            }

            // Aim runs in states 1 to 4. Keys run only up to state 3, because the vehicle keys are
            // already back in state 4.
            if (state >= 1 && state <= 4 && !menu)
            {
                Aim();
                if (state <= 3) Keys(ui);
            }
        }

        void Controls(LocalPlayerUI ui)
        {
            // Guards against removing the set twice; actionsOff becomes true only when the removal
            // succeeded.
            if (actionsOff || ui == null || ui.playerInput == null) return;
            try
            {
                // Removed with the same arguments that ControlsBack uses to insert the set again.
                ui.ActionSetManager.Remove(ui.playerInput.VehicleActions, 1, null);
                actionsOff = true;
            }
            catch (Exception ex) { Log.Warning("[PellavioLean:Core] controls: " + ex.Message); }
        }

        void ControlsBack()
        {
            // The flag is cleared before the UI is looked up, so a missing UI does not lead to
            // another insert later.
            if (!actionsOff || ply == null) return;
            actionsOff = false;
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(ply);
            if (ui == null || ui.playerInput == null) return;
            try
            {
                ui.ActionSetManager.Insert(ui.playerInput.VehicleActions, 1, null);
            }
            catch (Exception ex) { Log.Warning("[PellavioLean:Core] controls back: " + ex.Message); }
        }

        //: getting out: give the vehicle controls back before the player is detached
        public static void PreDetach(Entity _entity)
        {
            // Acts only for the player this instance tracks and only while the controls are off;
            // every exception is swallowed so the detach itself goes on.
            try
            {
                if (inst != null && inst.actionsOff && _entity != null && _entity == inst.ply) inst.ControlsBack();
            }
            catch { }
        }
        void Awake()
        {
            // PreDetach is static and reaches the component through this field, which holds the
            // last instance to awake.
            inst = this;
        }
        static MzLean inst;

        //: camera turns to the leaning side around 150 degs
        void Aim()
        {
            vp_FPCamera fp = ply.vp_FPCamera;
            if (fp == null) return;
            // b is the car's heading yaw, in degrees.
            float b = M.eulerAngles.y;
            if (bike)
            {
                // On a bike the signed offset from straight ahead is pushed out to the edge of the
                // ±20 degree cone. For example, 5 degrees becomes 20, and exactly 0 goes to the
                // current side.
                float d = Mathf.DeltaAngle(b, fp.Yaw);
                if (Mathf.Abs(d) < cone) d = cone * (d > 0f ? 1f : d < 0f ? -1f : side);
                fp.Yaw = b + d;
                // side follows the half of the view the player looks into, but it is left alone
                // within 10 degrees of straight behind, where the sign of d flips.
                if (Mathf.Abs(d) < 170f) side = d > 0f ? 1f : -1f;
                // sideNow moves at 2 / SwingTime per second, so a full swing from -1 to 1 takes
                // SwingTime (0.35 s).
                sideNow = Mathf.MoveTowards(sideNow, side, Time.deltaTime / SwingTime * 2f);
            }
            else
            {
                // In a car the angle is measured toward the lean side and held between 15 and 165
                // degrees. For example, with side -1, heading 0 and yaw 350, DeltaAngle gives -10,
                // so rel is 10, which is clamped to 15 and gives yaw -15.
                float rel = Mathf.DeltaAngle(b, fp.Yaw) * side;
                rel = Mathf.Clamp(rel, 15f, 165f);
                fp.Yaw = b + rel * side;
            }
            // Pitch is held between -45 and 50 degrees for both cars and bikes.
            fp.Pitch = Mathf.Clamp(fp.Pitch, -45f, 50f);
        }

        // ==================================================================
        // keys out


        void Keys(LocalPlayerUI ui)
        {
            // Runs only while the vehicle actions are removed, so these keys act on the held item
            // instead of the vehicle.
            PlayerActionsLocal pa = ui != null ? ui.playerInput : null;
            Inventory inv = ply.inventory;
            if (pa == null || inv == null) return;
            try
            {
                // With a gun or dynamic melee item in hand and no hand switch running, the reload
                // key opens the primary action's radial menu when it has one. Otherwise it cancels
                // the primary action, and the secondary action too unless the secondary spawns a
                // turret.
                if (pa.Reload.WasPressed || pa.PermanentActions.Reload.WasPressed)
                {
                    if (!inv.IsHandSwitching())
                    {
                        ItemAction pri = inv.GetHoldingPrimary(), sec = inv.GetHoldingSecondary();
                        if (inv.IsHoldingGun() || inv.IsHoldingDynamicMelee())
                        {
                            if (pri != null)
                            {
                                if (pri.HasRadial()) { ui.xui.RadialWindow.Open(); pri.SetupRadial(ui.xui.RadialWindow, ply); }
                                else
                                {
                                    pri.CancelAction(inv.holdingItemData.actionData[0]);
                                    if (sec != null && !(sec is ItemActionSpawnTurret)) sec.CancelAction(inv.holdingItemData.actionData[1]);
                                }
                            }
                        }
                    }
                }
                // Toolbelt slot keys are resolved through the toolbelt's shortcut mapping with
                // Shift. Focus changes only to a different, valid slot while no inventory action
                // is being cancelled, and it uses the swap animation when the controller allows
                // one.
                int slot = pa.InventorySlotWasPressed;
                if (slot >= 0)
                {
                    XUiC_Toolbelt tb = ui.xui != null ? ui.xui.GetChildByType<XUiC_Toolbelt>() : null;
                    if (tb != null) slot = tb.ResolveShortcutSlot(slot, InputUtils.ShiftKeyPressed);
                    PlayerMoveController mc = ply.MoveController;
                    if (slot >= 0 && slot < inv.Length && slot != inv.GetFocusedItemIdx() && mc != null && !ply.CancellingInventoryActions)
                    {
                        if (mc.canSwapHeldItem()) mc.swapItem(inv.SetFocusedItemIdx(slot));
                        else inv.SetFocusedItemIdx(slot);
                    }
                }
            }
            catch (Exception ex) { Log.Warning("[PellavioLean:Core] keys: " + ex.Message); }
        }

        void LateUpdate()
        {
            // The camera is placed only in states 1 to 4.
            if (state == 0 || state == 5 || ply == null || M == null) return;
            Camera cam = ply.playerCamera != null ? ply.playerCamera : Camera.main;
            if (cam == null) return;
            // The near clip plane is lowered to 0.05 once so that nearby body parts are not cut
            // off; RestorePlayer puts the saved value back.
            if (nearSaved < 0f) { nearSaved = cam.nearClipPlane; cam.nearClipPlane = 0.05f; }
            float x = Mathf.SmoothStep(0f, 1f, t);
            // A car camera moves in two legs. The first 40% of eased progress goes from eyeIn to
            // mid, which keeps eyeIn's x and takes eyeOut's y and z, and the rest moves sideways
            // to eyeOut. For example, x = 0.2 is halfway along the first leg and x = 0.7 is
            // halfway along the second.
            Vector3 mid = new Vector3(eyeIn.x, eyeOut.y, eyeOut.z);
            Vector3 l;
            if (bike)
            {
                // The bike target is rebuilt from sideNow, so the camera swings across smoothly
                // when the side changes.
                Vector3 at = eyeIn + Vector3.up * 0.20f + Vector3.right * (0.30f * sideNow) + Vector3.forward * 0.03f;
                l = Vector3.Lerp(eyeIn, at, x);
            }
            else l = x < 0.4f ? Vector3.Lerp(eyeIn, mid, x / 0.4f) : Vector3.Lerp(mid, eyeOut, (x - 0.4f) / 0.6f);
            // Converted from car space every frame, so the camera rides with the moving vehicle.
            cam.transform.position = M.TransformPoint(l);
        }

        // ==================================================================
        // build the glass meshes, one copy of the pane mesh holding only the pane

   
        void MakePanes()
        {
            // glassShown is reset so that the first Tick rebuilds the new panes.
            panes.Clear();
            glassShown = -1f;
            if (core == null) return;
            // Each entry maps a source index in srcMf to the vertex indices that belong to the
            // pane.
            foreach (KeyValuePair<int, int[]> kv in core.pane)
            {
                if (kv.Key >= srcMf.Count) continue;
                MeshFilter mf = srcMf[kv.Key];
                if (mf == null || mf.sharedMesh == null) continue;
                try
                {
                    Mesh orig = mf.sharedMesh;
                    // A triangle moves to the glass only when all three of its corners are in the
                    // set; every other triangle stays in the body copy.
                    HashSet<int> keep = new HashSet<int>(kv.Value);
                    // The body copy starts as a full copy of orig, and only the submeshes that
                    // lose glass triangles are rewritten.
                    Mesh cut = UnityEngine.Object.Instantiate(orig);
                    cut.name = orig.name + "_lean";
                    Renderer rend = mf.GetComponent<Renderer>();
                    int gtris = 0;
                    Vector3[] lv = orig.vertices, ln = orig.normals;
                    Vector2[] lu = orig.uv;
                    Vector4[] lt = orig.tangents;
                    Dictionary<int, int> remap = new Dictionary<int, int>();
                    List<Vector3> gv = new List<Vector3>(), gn = new List<Vector3>();
                    List<Vector2> gu = new List<Vector2>();
                    List<Vector4> gTport = new List<Vector4>();
                    List<int>[] gsub = new List<int>[orig.subMeshCount];
                    for (int s = 0; s < orig.subMeshCount; s++)
                    {
                        int[] tri = orig.GetTriangles(s);
                        List<int> ci = new List<int>(tri.Length), gi = new List<int>();
                        for (int i = 0; i + 2 < tri.Length; i += 3)
                        {
                            if (keep.Contains(tri[i]) && keep.Contains(tri[i + 1]) && keep.Contains(tri[i + 2]))
                            {
                                for (int c = 0; c < 3; c++)
                                {
                                    int o = tri[i + c];
                                    // remap gives each source vertex one compact new index, so a
                                    // vertex shared by several glass triangles is copied once.
                                    if (!remap.TryGetValue(o, out int ng))
                                    {
                                        ng = gv.Count;
                                        remap[o] = ng;
                                        gv.Add(lv[o]);
                                        // An attribute is copied only when the source array has
                                        // one value per vertex.
                                        if (ln != null && ln.Length == lv.Length) gn.Add(ln[o]);
                                        if (lu != null && lu.Length == lv.Length) gu.Add(lu[o]);
                                        if (lt != null && lt.Length == lv.Length) gTport.Add(lt[o]);
                                    }
                                    gi.Add(ng);
                                }
                            }
                            else { ci.Add(tri[i]); ci.Add(tri[i + 1]); ci.Add(tri[i + 2]); }
                        }
                        if (gi.Count > 0) { cut.SetTriangles(ci, s); gtris += gi.Count / 3; }
                        gsub[s] = gi;
                    }
                    // When no triangle qualifies, the copy is destroyed and the body is left
                    // untouched.
                    if (gtris == 0) { UnityEngine.Object.Destroy(cut); continue; }

                    Mesh gm = new Mesh
                    {
                        name = "MzLeanGlass"
                    };

                    if (gv.Count > 65000)           //: a big pane gets 32 bit indexes
                        gm.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    gm.SetVertices(gv);
                    if (gn.Count == gv.Count) gm.SetNormals(gn);
                    if (gu.Count == gv.Count) gm.SetUVs(0, gu);
                    if (gTport.Count == gv.Count) gm.SetTangents(gTport);
                    gm.subMeshCount = orig.subMeshCount;
                    for (int s = 0; s < orig.subMeshCount; s++) gm.SetTriangles(gsub[s], s);
                    gm.RecalculateBounds();
                    cut.RecalculateBounds();
                    GameObject gobj = new GameObject("MzLeanGlass");
                    // The pane becomes a child of the filter with identity local transform, so it
                    // sits where the glass was and moves with the car.
                    gobj.transform.SetParent(mf.transform, false);
                    gobj.layer = mf.gameObject.layer;
                    gobj.AddComponent<MeshFilter>().sharedMesh = gm;
                    MeshRenderer mr = gobj.AddComponent<MeshRenderer>();
                    // Uses the same materials as the body renderer; the submesh count equals
                    // orig's, so the materials line up.
                    mr.sharedMaterials = rend.sharedMaterials;
                    mr.shadowCastingMode = rend.shadowCastingMode;
                    // The body now shows the copy without glass; Done puts orig back.
                    mf.sharedMesh = cut;

                    //: how far each vertex may drop: its height above the sill
                    float sl = !float.IsInfinity(core.sill) ? core.sill : core.yMin;
                    Vector3[] v0 = gv.ToArray();
                    float[] room = new float[v0.Length];
                    Matrix4x4 c2w = M.worldToLocalMatrix * mf.transform.localToWorldMatrix;   //: the pane vertex local space in the vehicle local space, and height above the sill
                    float[] h0 = new float[v0.Length];
                    float thr = 0f;
                    for (int i = 0; i < v0.Length; i++)
                    {
                        // Height of each vertex above the sill, in car space.
                        h0[i] = c2w.MultiplyPoint3x4(v0[i]).y - sl;
                        room[i] = Mathf.Max(0f, h0[i]);
                        // thr starts at 0, so it stays 0 unless some vertex lies below the sill.
                        // For example, heights from 0.1 to 0.5 give thr 0, and heights from -0.02
                        // to 0.5 give thr -0.02.
                        thr = Mathf.Min(thr, h0[i]);
                    }
                    // InverseTransformVector includes the filter's scale, so a local offset of
                    // dirL times d lands as a world drop of d along M's down.
                    Vector3 dl = mf.transform.InverseTransformVector(-M.up);   //: the window slides down
     
                    int[][] subL = new int[orig.subMeshCount][];
                    // Kept as arrays so that SlidePane can rebuild the pane from them every frame.
                    for (int s = 0; s < orig.subMeshCount; s++) subL[s] = gsub[s].ToArray();
                    panes.Add(new Pane
                    {
                        mf = mf, orig = orig, cut = cut, gm = gm, go = gobj,
                        dirL = dl, v0 = v0, vw = (Vector3[])v0.Clone(), room = room,
                        h0 = h0, thr = thr,
                        n0 = gn.Count == gv.Count ? gn.ToArray() : null,
                        u0 = gu.Count == gv.Count ? gu.ToArray() : null,
                        t0 = gTport.Count == gv.Count ? gTport.ToArray() : null,
                        sub = subL
                    });
                    Log.Out("[PellavioLean:Core] window glass on " + mf.gameObject.name + ": " + gtris + " triangles wind down " + (core.drop * 100f).ToString("F0") + " cm");
                }
                catch (Exception ex) { Log.Warning("[PellavioLean:Core] window glass: " + ex.Message); }
            }
        }

        void RestorePlayer()
        {
            LocalPlayerUI ui = ply != null ? LocalPlayerUI.GetUIForPlayer(ply) : null;
            // rode is false once the player has been detached, and then the seat-specific steps
            // are skipped.
            bool rode = ply != null && ply.AttachedToEntity != null;
            if (rode) ControlsBack();
            actionsOff = false;
            // Passenger hold mode is put back only if Begin drew the hand.
            if (outHand && rode) try { ply.Hand.SelectHoldingMode(Hand.HoldingMode.Passenger, 0f); }
                    catch { }
            outHand = false;
            if (ply != null && rode)
                try
                {
                    ply.SetFirstPersonView(wasFP, false);
                    // CameraInit runs after the view is switched back.
                    if (veh != null) veh.CameraInit();
                }
                catch (Exception ex) { Log.Warning("[PellavioLean:Core] view back: " + ex.Message); }
            Camera cam = ply != null && ply.playerCamera != null ? ply.playerCamera : Camera.main;
            // Puts back the near clip plane that LateUpdate lowered, and marks it as no longer
            // saved.
            if (cam != null && nearSaved >= 0f) cam.nearClipPlane = nearSaved;
            nearSaved = -1f;
            Active = false;
            if (rode)
            {
                // Holds the pose for two seconds, and tfLogged is reset so that one more
                // correction can be logged.
                poseUntil = Time.time + 2f;
                tfLogged = false;
                KeepPose();
            }
        }

        /// <summary>
        /// Seat pose read at Begin; -1 means it could not be read.
        /// </summary>
        int poseSaved = -1;

        //: keep seated while leaning, tells whether the player turned his whole body on the seat

        bool tfSaved, tfLogged;
        /// <summary>
        /// Local positions and rotations of the root, model and body transforms, taken by SaveBody
        /// at Begin and put back by KeepBody.
        /// </summary>
        Vector3 rootLp, modelLp, bodyLp;
        Quaternion rootLr, modelLr, bodyLr;
        Vector3 rotSaved;

        /// <summary>
        /// tfSaved becomes true only when every transform was read; otherwise KeepBody does
        /// nothing.
        /// </summary>
        void SaveBody()
        {
            tfSaved = false;
            try
            {
                if (ply == null || ply.RootTransform == null || ply.ModelTransform == null) return;
                rootLp = ply.RootTransform.localPosition; rootLr = ply.RootTransform.localRotation;
                modelLp = ply.ModelTransform.localPosition; modelLr = ply.ModelTransform.localRotation;
                Transform body = ply.emodel != null ? ply.emodel.GetModelTransform() : null;
                if (body != null) { bodyLp = body.localPosition; bodyLr = body.localRotation; }
                rotSaved = ply.rotation;
                tfSaved = true;
            }
            catch (Exception ex) { Log.Warning("[PellavioLean:Core] seat transforms: " + ex.Message); }
        }

        /// <summary>
        /// Puts the saved local transforms back. Changes smaller than 2 mm of total movement and
        /// 0.2 degrees of total turn are ignored; a 1 cm root shift, for example, is put back. f is
        /// only used in the log line.
        /// </summary>
        void KeepBody()
        {
            if (!tfSaved || ply == null || ply.RootTransform == null || ply.ModelTransform == null) return;
            Transform body = ply.emodel != null ? ply.emodel.GetModelTransform() : null;
            float a = (ply.RootTransform.localPosition - rootLp).magnitude + (ply.ModelTransform.localPosition - modelLp).magnitude;
            float b = body != null ? (body.localPosition - bodyLp).magnitude : 0f;
            float d = Quaternion.Angle(ply.RootTransform.localRotation, rootLr) + Quaternion.Angle(ply.ModelTransform.localRotation, modelLr);
            float e = body != null ? Quaternion.Angle(body.localRotation, bodyLr) : 0f;
            float f = Mathf.Abs(Mathf.DeltaAngle(ply.rotation.y, rotSaved.y));
            if (a + b < 0.002f && d + e < 0.2f) return;
            if (!tfLogged) { tfLogged = true; Log.Out("[PellavioLean:Core] seated body put back on the seat: root / model moved " + (a * 100f).ToString("F1") + " cm turned " + d.ToString("F0") + " deg, body moved " + (b * 100f).ToString("F1") + " cm turned " + e.ToString("F0") + " deg, entity yaw off " + f.ToString("F0") + " deg"); }
            ply.RootTransform.localPosition = rootLp; ply.RootTransform.localRotation = rootLr;
            ply.ModelTransform.localPosition = modelLp; ply.ModelTransform.localRotation = modelLr;
            if (body != null) { body.localPosition = bodyLp; body.localRotation = bodyLr; }
        }

        //: keep the pose after the camera returns, but only while the avatar still sits in it
        void KeepPose()
        {
            try
            {
                if (ply == null || ply.AttachedToEntity == null || ply.emodel == null || ply.emodel.avatarController == null) { poseUntil = 0f; return; }
                KeepBody();
                int want = ply.vehiclePoseMode >= 0 ? ply.vehiclePoseMode : poseSaved;
                int now = ply.emodel.avatarController.GetVehicleAnimation();
                if (want >= 0 && now != want) { ply.SetVehicleAnimation(AvatarController.vehiclePoseHash, want); Log.Out("[PellavioLean:Core] seat pose " + want + " put back on the body (was " + now + ")"); }
            }
            catch (Exception ex) { poseUntil = 0f; Log.Warning("[PellavioLean:Core] seat pose: " + ex.Message); }
        }

        /// <summary>
        /// Each pane is restored in its own try block, so one failure does not stop the others.
        /// Done does not restore the camera, view or controls; those are left to RestorePlayer.
        /// </summary>
        void Done()
        {
            foreach (Pane p in panes)
            {
                try
                {
                    if (p.mf != null) p.mf.sharedMesh = p.orig;
                    if (p.go != null) UnityEngine.Object.Destroy(p.go);
                    if (p.cut != null) UnityEngine.Object.Destroy(p.cut);
                    if (p.gm != null) UnityEngine.Object.Destroy(p.gm);
                }
                catch { }
            }
            panes.Clear();
            state = 0; t = 0f; glassT = 0f; glassShown = -1f;
            Active = false;
            wantIn = false;
        }

        /// <summary>
        /// The player is restored only in states 1 to 4, because in states 0 and 5 RestorePlayer
        /// has already run.
        /// </summary>
        void EndNow(string why)
        {
            if (state >= 1 && state <= 4) RestorePlayer();                    //: the seat put back, nothing left turned
            Done();
            Log.Out("[PellavioLean:Core] lean ended (" + why + ")");
        }
 
        string note = "";

        /// <summary>
        /// The note shows for two seconds, drawn by OnGUI.
        /// </summary>
        void Note(string s)
        {
            note = s;
            noteUntil = Time.time + 2f;
        }

        //: crosshair in the middle and the note below it
        void OnGUI()
        {
            if (Event.current.type != EventType.Repaint) return;   //: Repaint only, or we run twice a frame and the IMGUI stack goes wrong
            // The crosshair is drawn only while the camera moves out and while the player is out.
            if (state >= 2 && state <= 3)
            {
                float cx = Screen.width * 0.5f, cy = Screen.height * 0.5f;
                Color oc = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.85f);
                // Four bars, each 6 px long and 2 px thick, leave a 6 px gap around the centre
                // point.
                GUI.DrawTexture(new Rect(cx - 9f, cy - 1f, 6f, 2f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(cx + 3f, cy - 1f, 6f, 2f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(cx - 1f, cy - 9f, 2f, 6f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(cx - 1f, cy + 3f, 2f, 6f), Texture2D.whiteTexture);
                GUI.color = oc;
            }
            if (Time.time < noteUntil && note != "")
            {
                // The style is built on first use here, because GUI.skin can only be read inside
                // OnGUI.
                if (st == null) { st = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleCenter }; st.normal.textColor = Color.white; }
                Vector2 z = st.CalcSize(new GUIContent(note));
                // The note is centred horizontally, 62% of the way down the screen.
                GUI.Label(new Rect((Screen.width - z.x) * 0.5f, Screen.height * 0.62f, z.x, z.y), note, st);
            }
        }

        /// <summary>
        /// Ends any running lean so that the meshes, controls and camera come back when the
        /// component goes away.
        /// </summary>
        void OnDestroy()
        {
            if (state != 0) EndNow("unloaded");
        }
    }
}
