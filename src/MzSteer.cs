/*
 * Caps the steering angle by speed, adds grip and yaw assist, and smooths the chase camera, all
 * through Harmony patches on the game's vehicle and camera code. Start applies the hooks once.
 * After that, each physics step of a driven EntityVJeep goes through Post. On first use, Post
 * builds the per-class tables from the mods' config files. It then caches each car's wheelbase,
 * clamps the steer angle and hands off to Forgive. The camera hooks use the same tables. CamPre
 * and CamPost wrap GetCameraOffset to smooth the camera angle. Cam3Pre and RefreshPre share
 * skipRefresh so the driving camera positions are refreshed once, ahead of Update3rdPerson.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace BriteNor
{
    // Speed-sensitive steering for the car classes listed by mods that ship a
    // PellavioVehicle.txt. The steer angle is clamped to the one a car of the
    // measured wheelbase could hold at the current speed for a chosen lateral
    // acceleration, in multiples of gravity, per car class.
    public static class MzSteer
    {
        /// <summary>
        /// Lateral acceleration in g used for every listed class of a mod whose file has no steer_g
        /// line.
        /// </summary>
        public const float DefaultG = 2f;
        /// <summary>
        /// Multiplies the class's g inside the cap formula when DevSet is on or the mod's file
        /// gives no steer_scale.
        /// </summary>
        public static float SteerScale = 1.4f;

        // Lower bound of the steer angle cap, in degrees.
        public const float MinSteer = 2.5f;

        // Turns the cap off without disabling the rest.
        public static bool CapOff;
        /// <summary>
        /// Stops CamPost from smoothing the chase camera angle.
        /// </summary>
        public static bool CamOff;

        /// <summary>
        /// A change here is picked up per car on its next driven step, which reconfigures the wheel
        /// substeps.
        /// </summary>
        public static bool WheelFix = true;
        /// <summary>
        /// Wanted interpolation of the car body, enforced on every driven step.
        /// </summary>
        public static bool Interp = true;
        /// <summary>
        /// Counts the fixed steps in which the steer angle was clamped.
        /// </summary>
        public static int caps;

        /// <summary>
        /// Entity ids whose wheel setup has already been logged.
        /// </summary>
        static readonly HashSet<int> seen = new HashSet<int>();
        /// <summary>
        /// Entity ids that currently carry the 12/15 substep setting, so the substep call is
        /// repeated only when WheelFix changes.
        /// </summary>
        static readonly HashSet<int> fixedOn = new HashSet<int>();
        /// <summary>
        /// Lateral g per entity class id, filled by Build. A class absent here is left alone by
        /// every hook.
        /// </summary>
        static readonly Dictionary<int, float> g = new Dictionary<int, float>();
        /// <summary>
        /// Wheelbase per entity id, measured on the first driven step and kept from then on.
        /// </summary>
        static readonly Dictionary<int, float> wheelbase = new Dictionary<int, float>();
        /// <summary>
        /// Guards Start so the patches are applied only once.
        /// </summary>
        static bool patched;
        /// <summary>
        /// Flips to 1 just before the single lazy Build call. The camera hooks do nothing until
        /// then.
        /// </summary>
        static int built;  // 0 not yet, 1 read

        public static void Start()
        {
            if (patched) return;
            patched = true;
            try
            {
                // A postfix on the physics step, so Post sees the steer angle the game has just
                // set and can clamp it. Each hook has its own try, so one failure leaves the
                // others in place.
                new Harmony("pellavio.steer.Core").Patch(
                    AccessTools.Method(typeof(EntityVehicle), "PhysicsFixedUpdate"), null,
                    new HarmonyMethod(typeof(MzSteer).GetMethod("Post")));
            }
            catch (Exception e) { Log.Warning("[PellavioSteer] could not hook the vehicle step: " + e.Message); }

            // Third person: smooths the camera angle the vehicle computes in
            // GetCameraOffset.
            try
            {
                // The prefix saves cameraAngle before the game updates it, and the postfix
                // replaces the game's new value with a smoothed one.
                new Harmony("pellavio.chasecam.Core").Patch(
                    AccessTools.Method(typeof(EntityVehicle), "GetCameraOffset"),
                    new HarmonyMethod(typeof(MzSteer).GetMethod("CamPre")),
                    new HarmonyMethod(typeof(MzSteer).GetMethod("CamPost")));
            }
            catch (Exception e) { Log.Warning("[PellavioSteer] could not hook the chase camera: " + e.Message); }

            // Refreshes the driving camera positions right before
            // vp_FPCamera.Update3rdPerson and skips the next refresh after it.
            try
            {
                // Cam3Pre refreshes the positions early and raises skipRefresh. RefreshPre then
                // drops the game's own next refresh call.
                var h = new Harmony("pellavio.chasecam2.Core");
                h.Patch(
                    AccessTools.Method(typeof(vp_FPCamera), "Update3rdPerson"),
                    new HarmonyMethod(typeof(MzSteer).GetMethod("Cam3Pre")));
                h.Patch(
                    AccessTools.Method(typeof(EntityPlayerLocal), "RefreshDrivingCameraPositions"),
                    new HarmonyMethod(typeof(MzSteer).GetMethod("RefreshPre")));
            }
            catch (Exception e) { Log.Warning("[PellavioSteer] could not hook the chase camera order: " + e.Message); }
        }

        /// <summary>
        /// Turns off the early refresh in Cam3Pre.
        /// </summary>
        public static bool OrderOff;
        /// <summary>
        /// Set by Cam3Pre and consumed by the next RefreshPre.
        /// </summary>
        static bool skipRefresh;

        public static void Cam3Pre(vp_FPCamera __instance)
        {
            try
            {
                // Cleared first, so a skip flagged earlier never outlives the Update3rdPerson call
                // that set it.
                skipRefresh = false;
                if (OrderOff || built == 0) return;  // the entity has not been looked at yet
                var p = __instance.FPController != null ? __instance.FPController.localPlayer : null;
                var enter = p != null ? p.AttachedToEntity as EntityVJeep : null;
                // Only the car classes in g get the early refresh.
                if (enter == null || !g.ContainsKey(enter.entityClass)) return;
                p.RefreshDrivingCameraPositions();
                skipRefresh = true;
            }
            catch (Exception) { skipRefresh = false; }
        }

        // Suppresses the one refresh that Cam3Pre has already done.
        public static bool RefreshPre()
        {
            // Returning true lets the game's own refresh run. Returning false skips it once.
            if (!skipRefresh) return true;
            skipRefresh = false;
            return false;
        }

        public static void CamPre(EntityVehicle __instance, out float __state)
        {
            // __state carries the angle from before GetCameraOffset over to CamPost.
            __state = __instance.cameraAngle;
        }

        public static void CamPost(EntityVehicle __instance, float deltaTime, float __state)
        {
            try
            {
                var v = __instance;
                if (CamOff || v.isEntityRemote || EntityVehicle.isTurnTowardsLook) return;
                if (!(v is EntityVJeep)) return;
                if (built == 0) return;  // the entity has not been looked at yet
                if (!g.ContainsKey(v.entityClass)) return;

                EntityPlayerLocal lp = v.GetAttachedPlayerLocal();
                if (lp == null || lp.vp_FPCamera == null) return;

                // The clamp bounds the smoothing factor. At the 0.1 upper end, step is about 1 -
                // 0.7^6 = 0.88.
                deltaTime = Mathf.Clamp(deltaTime, 1e-3f, 0.1f);

                // 0.7 of the remaining gap is kept per sixtieth of a second.
                float step = 1f - Mathf.Pow(0.7f, deltaTime * 60f);

                // At 60 frames a second step is 0.3, and at 30 it is 1 - 0.49 = 0.51, so the same
                // share of the gap is closed per second at any frame rate.
                float prev = __state;
                float after = v.cameraAngle;
                // The move length is the whole gap from the old angle to the target, so smoothed
                // covers step of it. With prev 0, target 40 and step 0.3, smoothed is 12.
                float move = Mathf.Abs(Mathf.DeltaAngle(prev, v.cameraAngleTarget));
                float smoothed = Mathf.MoveTowardsAngle(prev, v.cameraAngleTarget, move * step);

                // yaw3P is shifted by the gap between the game's own new angle and the smoothed
                // one. For example, with after at 18 and smoothed at 12, yaw3P grows by 6.
                lp.vp_FPCamera.yaw3P += Mathf.DeltaAngle(smoothed, after);
                v.cameraAngle = smoothed;
            }
            catch (Exception) { }
        }

        // ----- build -----

        static void Build()
        {
            // Classes from every loaded mod that has both files are gathered into g. A mod lacking
            // either file adds nothing.
            g.Clear();
            int n = 0;
            foreach (var mod in ModManager.GetLoadedMods())
            {
                try
                {
                    if (mod == null || string.IsNullOrEmpty(mod.Path)) continue;
                    string mzFile = System.IO.Path.Combine(mod.Path, "PellavioVehicle.txt");
                    string entities = System.IO.Path.Combine(mod.Path, "Config", "entityclasses.xml");
                    if (!System.IO.File.Exists(mzFile) || !System.IO.File.Exists(entities)) continue;

                    // -1 marks assist and steer_scale as not given in the file.
                    float def = DefaultG, globalAssist = -1, globalScale = -1;
                    var per = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                    foreach (var line in System.IO.File.ReadAllLines(mzFile))
                    {
                        // Lines without '=', lines with an empty key, and values that do not parse
                        // as invariant-culture floats are ignored. A later line for the same key
                        // wins.
                        int i = line.IndexOf('=');
                        if (i <= 0) continue;
                        string key = line.Substring(0, i).Trim();
                        float val;
                        if (!float.TryParse(line.Substring(i + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out val)) continue;
                        if (key == "assist") globalAssist = val;
                        if (key == "steer_scale") globalScale = val;
                        // A line steer_g.NAME=value overrides g for entity class NAME, matched
                        // without regard to case.
                        if (key == "steer_g") def = val;
                        else if (key.StartsWith("steer_g.")) per[key.Substring(8)] = val;
                    }

                    // Class names are taken by a regex over the raw XML, wherever a name attribute
                    // directly follows entity_class.
                    foreach (Match m in Regex.Matches(System.IO.File.ReadAllText(entities), "<entity_class\\s+name=\"([^\"]+)\""))
                    {
                        string cname = m.Groups[1].Value;
                        float v;
                        if (!per.TryGetValue(cname, out v)) v = def;
                        // Zero, negative or NaN values leave the class out, which disables every
                        // effect for it.
                        if (!(v > 0)) continue;
                        int id = EntityClass.FromString(cname);
                        g[id] = v;
                        n++;
                        // The mod-wide assist and steer_scale apply to each listed class. Without
                        // them, Post falls back to Assist and SteerScale.
                        if (globalAssist >= 0) assistOf[id] = globalAssist;   // 0 turns it off
                        if (globalScale > 0) scaleOf[id] = globalScale;
                    }
                }
                catch (Exception e) { Log.Warning("[PellavioSteer] " + (mod != null ? mod.Name : "?") + ": " + e.Message); }
            }
            Log.Out("[PellavioSteer] speed-sensitive steering on " + n + " Pellavio car classes");
        }

        /// <summary>
        /// Per-class assist strength and steer scale, present only when the class's mod file gave
        /// them.
        /// </summary>
        static readonly Dictionary<int, float> assistOf = new Dictionary<int, float>();
        static readonly Dictionary<int, float> scaleOf = new Dictionary<int, float>();

        // ----- the effect -----

        public static float Assist = 0.25f;
        /// <summary>
        /// Counts the steps in which Forgive took yaw away.
        /// </summary>
        public static int assists;

        // When set, SteerScale and Assist take precedence over the per-class
        // values read from the config.
        public static bool DevSet;

        /// <summary>
        /// Runs after the physics step of every vehicle. Only locally simulated EntityVJeeps with a
        /// driver go further.
        /// </summary>
        public static void Post(EntityVehicle __instance)
        {
            EntityVehicle v = __instance;
            if (v == null || v.isEntityRemote || !v.HasDriver || !(v is EntityVJeep)) return;

            if (built == 0)
            {
                built = 1;
                Build();
            }
            float gLat;
            if (!g.TryGetValue(v.entityClass, out gLat)) return;  // not a Pellavio car, or not one this XML lists

            Rigidbody rb = v.vehicleRB;
            // At least two wheels are required because the cap writes to wheels 0 and 1.
            if (rb == null || rb.isKinematic || v.wheels == null || v.wheels.Length < 2) return;

            // The wheel setup, logged once per entity.
            if (!seen.Contains(v.entityId))
            {
                // Marked before logging, so a log that throws is not retried.
                seen.Add(v.entityId);
                try
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var w in v.wheels)
                        if (w != null && w.wheelC != null)
                        {
                            var c = w.wheelC;
                            sb.Append(" | mass " + c.mass.ToString("F1") + " r " + c.radius.ToString("F3")
                                + " susp " + c.suspensionDistance.ToString("F2")
                                + " spring " + c.suspensionSpring.spring.ToString("F0") + "/" + c.suspensionSpring.damper.ToString("F0")
                                + " fwd " + c.forwardFriction.stiffness.ToString("F2") + " side " + c.sidewaysFriction.stiffness.ToString("F2")
                                + " damp " + c.wheelDampingRate.ToString("F2"));
                        }
                    Log.Out("[PellavioSteer] wheels of " + v.EntityClass.entityClassName + ", body " + rb.mass.ToString("F0")
                        + " kg, fixed step " + Time.fixedDeltaTime.ToString("F3") + sb);
                }
                catch { }
            }

            // Body interpolation follows Interp.
            if (Interp != (rb.interpolation == RigidbodyInterpolation.Interpolate))
            {
                rb.interpolation = Interp ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;
                Log.Out("[PellavioSteer] body interpolation " + rb.interpolation + " on " + v.EntityClass.entityClassName);
            }

            // Wheel substeps 12 below and 15 above 5 m/s while WheelFix is on,
            // 1/1 otherwise.
            if (WheelFix != fixedOn.Contains(v.entityId))
            {
                // The substep setting belongs to the vehicle as a whole, so it is made through the
                // first wheel only. fixedOn is updated even if the call throws, so the call is not
                // retried.
                try { v.wheels[0].wheelC.ConfigureVehicleSubsteps(5f, WheelFix ? 12 : 1, WheelFix ? 15 : 1); }
                catch { }
                if (WheelFix) fixedOn.Add(v.entityId); else fixedOn.Remove(v.entityId);
                Log.Out("[PellavioSteer] wheel substeps " + (WheelFix ? "12/15" : "1/1") + " on " + v.EntityClass.entityClassName);
            }

            // Wheelbase from the wheel colliders themselves, in the body's space.
            float L;
            if (!wheelbase.TryGetValue(v.entityId, out L))
            {
                Transform t = rb.transform;
                float fMin = float.MaxValue, fMax = float.MinValue;
                foreach (var w in v.wheels)
                {
                    if (w == null || w.wheelC == null) continue;
                    // L is the spread of wheel positions along the body's forward axis. Wheels at
                    // z 1.3 and -1.3 give L = 2.6.
                    float z = t.InverseTransformPoint(w.wheelC.transform.position).z;
                    if (z > fMax) fMax = z;
                    if (z < fMin) fMin = z;
                }
                // With no usable wheel, fMax stays below fMin and L is 0. The value is cached
                // either way.
                L = fMax > fMin ? fMax - fMin : 0f;
                wheelbase[v.entityId] = L;
            }
            // Cars measuring under half a metre are never capped or assisted.
            if (L < 0.5f) return;

            // Total speed in m/s, not only the forward part.
            float v2 = rb.velocity.magnitude;
            if (v2 < 1) return;  // parked

            float sc;
            if (DevSet || !scaleOf.TryGetValue(v.entityClass, out sc)) sc = SteerScale;
            // A steady turn with lateral acceleration a needs tan(steer) = a·L/v², so the cap is
            // atan(g·scale·9.81·L/v²). With g 2, scale 1.4, L 2.6 and 20 m/s this gives
            // atan(0.179), about 10.1 degrees. At 5 m/s it is about 70.7 degrees, so SteerAngleMax
            // takes over.
            float limit = Mathf.Clamp(Mathf.Atan(gLat * sc * 9.81f * L / (v2 * v2)) * Mathf.Rad2Deg, MinSteer, v.vehicle.SteerAngleMax);

            // The clamped angle is written back to the first two wheels.
            if (!CapOff && Mathf.Abs(v.wheelDir) > limit)
            {
                caps++;
                // The sign of the driver's steer is kept; only its size is limited.
                v.wheelDir = Mathf.Clamp(v.wheelDir, -limit, limit);
                if (v.wheels[0].wheelC != null) v.wheels[0].wheelC.steerAngle = v.wheelDir;
                if (v.wheels[1].wheelC != null) v.wheels[1].wheelC.steerAngle = v.wheelDir;
            }

            float ast;
            // An assist of 0 or less, from the file or from Assist, skips Forgive.
            if (DevSet || !assistOf.TryGetValue(v.entityClass, out ast)) ast = Assist;
            if (ast > 0) Forgive(v, rb, L, v2, ast);
        }

        // Stiffens the wheels' friction and takes away the part of the yaw rate
        // that the steer angle does not account for, beyond a tolerance of
        // 8 degrees a second and fully from 20.
        static void Forgive(EntityVehicle e, Rigidbody rb, float L, float v, float Assist)
        {
            // Nothing below 4 m/s.
            if (v < 4f) return;

            // Each call multiplies the wheels' current stiffness. With Assist 0.25, sideways
            // stiffness grows by 1.3 at the front and 1.2 at the rear, and forward stiffness by
            // 1.175.
            for (int i = 0; i < e.wheels.Length; i++)
            {
                WheelCollider wc = e.wheels[i].wheelC;
                if (wc == null) continue;
                // Wheels from the third on count as rear wheels.
                bool rear = i >= 2;
                var sf = wc.sidewaysFriction;
                sf.stiffness = sf.stiffness * (1f + Assist * (rear ? 0.8f : 1.2f));
                wc.sidewaysFriction = sf;
                var ff = wc.forwardFriction;
                ff.stiffness = ff.stiffness * (1f + Assist * 0.7f);
                wc.forwardFriction = ff;
            }

            Vector3 up = rb.transform.up;
            // Measured yaw rate about the body's up axis, in radians a second.
            float omega = Vector3.Dot(rb.angularVelocity, up);
            // The yaw rate a bicycle model expects from forward speed, steer angle and wheelbase.
            float R = Vector3.Dot(rb.velocity, rb.transform.forward) * Mathf.Tan(e.wheelDir * Mathf.Deg2Rad) / L;
            float err = omega - R;
            float mag = Mathf.Abs(err);

            // The two thresholds in radians a second.
            const float SettleTol = 0.13962634f;
            const float SettleFull = 0.34906584f;
            if (mag <= SettleTol) return;
            // A smoothstep from 0 at the tolerance to 1 at the full mark.
            float w = Mathf.Clamp01((mag - SettleTol) / (SettleFull - SettleTol));
            w = w * w * (3 - 2 * w);
            // Only the excess over the tolerance is removed, scaled by w and by Assist·1.2 capped
            // at 1. At an error of 0.3 rad/s and Assist 0.25, w is about 0.86 and about 0.041
            // rad/s is taken off this step.
            rb.angularVelocity -= up * (Mathf.Sign(err) * (mag - SettleTol) * w * Mathf.Clamp01(Assist * 1.2f));
            assists++;
        }
    }
}
