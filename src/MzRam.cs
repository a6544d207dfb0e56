/*
 * Changes vehicle collision and wheel forces through Harmony, configured per class from every
 * loaded mod's PellavioVehicle.txt. Around OnCollisionForward, Pre swaps in the configured mass,
 * and for a slow throttled push into a wall also a 2 m/s heading velocity. It saves the originals
 * in St, which Post uses to restore them and then to keep capped damage for block hits above the
 * class limit, or drop those hits. After SetWheelsForces, SlipPost caps drive power and applies
 * traction control. Boot must run for any of it to take effect, and the tables load on first use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BriteNor
{
    public static class MzRam
    {
        /// <summary>
        /// kg is the mass used while a collision is handled. limit is the MaxDamage above which
        /// Post treats a hit block as sturdier than the class.
        /// </summary>
        public class Cfg { public float kg; public int limit; }
        /// <summary>
        /// Class names are matched case-insensitively, and a later line or mod overwrites an
        /// earlier entry.
        /// </summary>
        private static readonly Dictionary<string, Cfg> cfg = new Dictionary<string, Cfg>(StringComparer.OrdinalIgnoreCase);
        // Per-class engine power limit (drive.<class> = kW), read from every loaded mod's
        // PellavioVehicle.txt beside ram.<class>.
        private static readonly Dictionary<string, float> drive = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shared by Pre, SlipPost and RevertPre, so the first of them to run loads both tables.
        /// </summary>
        private static bool read;
        private static bool patched;
        /// <summary>
        /// slipCuts counts each wheel the traction control acts on in one step; it is never reset
        /// here.
        /// </summary>
        public static int slipCuts;
        // traction control switch and counters
        public static bool TcOff;
        /// <summary>
        /// revertSkips is counted by RevertPre and vanillaKept by Post. Setting TcOff skips
        /// traction control but not the power limit.
        /// </summary>
        public static int revertSkips;
        public static int vanillaKept;
        // times the power limit cut the wheel torque
        public static int powerCuts;

        public static void Boot()
        {
            // patched is set before patching, so a patch that throws is not tried again.
            if (patched)
            {
                return;
            }
            patched = true;
            try
            {
                Harmony h = new Harmony("pellavio.ram.Core");
                MethodInfo m = AccessTools.Method(typeof(EntityVehicle), "OnCollisionForward");
                // Pre and Post are looked up by name with the default public search, so they must
                // stay public static.
                h.Patch(m, new HarmonyMethod(typeof(MzRam).GetMethod("Pre")), new HarmonyMethod(typeof(MzRam).GetMethod("Post")));
                // after the game has set the wheel torques
                MethodInfo slip = AccessTools.Method(typeof(EntityVehicle), "SetWheelsForces");
                Harmony hs = new Harmony("pellavio.ram.Core.slip");
                // This patch shares the try with the first one, so if the collision patch throws,
                // this one is never attempted.
                hs.Patch(slip, postfix: new HarmonyMethod(typeof(MzRam).GetMethod("SlipPost")));
            }
            catch (Exception ex)
            {
                Log.Warning("[PellavioRam] patch: " + ex.Message);
            }
        }

        public static void Read()
        {
            cfg.Clear();
            drive.Clear();
            read = true;
            foreach (Mod mod in ModManager.GetLoadedMods())
            {
                try
                {
                    if (mod == null || string.IsNullOrEmpty(mod.Path))
                    {
                        continue;
                    }
                    string f = Path.Combine(mod.Path, "PellavioVehicle.txt");
                    if (!File.Exists(f))
                    {
                        continue;
                    }
                    string[] lines = File.ReadAllLines(f);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        int eq = lines[i].IndexOf('=');
                        if (eq <= 0)
                        {
                            continue;
                        }
                        string k = lines[i].Substring(0, eq).Trim();
                        if (k.StartsWith("drive."))
                        {
                            float dkw;
                            // Only the first token after '=' counts, and it must be a positive kW
                            // value. It is stored in watts, so "drive.x = 150" gives 150000.
                            if (float.TryParse(lines[i].Substring(eq + 1).Trim().Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(),
                                    NumberStyles.Float, CultureInfo.InvariantCulture, out dkw) && dkw > 0f)
                            {
                                drive[k.Substring(6)] = dkw * 1000f;
                            }
                            else
                            {
                                Log.Warning("[PellavioRam] " + mod.Name + ": bad line " + lines[i]);
                            }
                            continue;
                        }
                        if (!k.StartsWith("ram."))
                        {
                            continue;
                        }
                        // The value is a mass in kg followed by an integer block limit, separated
                        // by spaces or commas, as in "ram.x = 2500, 300". Extra tokens are
                        // ignored, and a mass of zero or less is rejected.
                        string[] p = lines[i].Substring(eq + 1).Trim().Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                        float kg;
                        int limit;
                        if (p.Length < 2 || !float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out kg) || !int.TryParse(p[1], out limit) || kg <= 0f)
                        {
                            Log.Warning("[PellavioRam] " + mod.Name + ": bad line " + lines[i]);
                            continue;
                        }
                        cfg[k.Substring(4)] = new Cfg { kg = kg, limit = limit };
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("[PellavioRam] " + (mod != null ? mod.Name : "?") + ": " + ex.Message);
                }
            }
            if (cfg.Count > 0 || drive.Count > 0)
            {
                Log.Out("[PellavioRam] real mass ramming and traction control for " + cfg.Count + " vehicle classes, power limit for " + drive.Count);
            }
        }

        /// <summary>
        /// Harmony passes this from Pre to Post. on marks that Pre changed the vehicle; mass and
        /// vel are the values to restore; hits is the collisionHits count before the call; van and
        /// real are the damage figures at the game's mass and at the configured mass.
        /// </summary>
        public struct St { public bool on; public float mass; public Vector3 vel; public int hits; public int limit; public float van; public float real; }

        public const float VLow = 4f;

        // contact with a spawned entity (terrain layer 16 excepted) is left to the game
        private static bool IsEntity(EntityVehicle v, Collision c)
        {
            if (c.gameObject.layer == 16)
            {
                return false;
            }
            // Three lookups are tried in turn: the collider's forwarder component, the collider's
            // parent transform, then the rigidbody's transform; the first one found wins.
            Entity e = null;
            ColliderHitCallForward r = c.gameObject.GetComponent<ColliderHitCallForward>();
            if (r != null)
            {
                e = r.Entity;
            }
            if (e == null)
            {
                e = v.FindEntity(c.transform.parent);
            }
            if (e == null && c.rigidbody != null)
            {
                e = v.FindEntity(c.rigidbody.transform);
            }
            // An entity found but not spawned is handled like a wall.
            return e != null && e.IsSpawned();
        }

        public static void Pre(EntityVehicle __instance, Collision collision, bool isStay, ref St __state)
        {
            // __state starts switched off, so every early return below leaves Post with nothing to
            // do.
            __state = default(St);
            try
            {
                // Remote vehicles are left untouched.
                if (__instance == null || __instance.isEntityRemote || __instance.vehicleRB == null || __instance.EntityClass == null)
                {
                    return;
                }
                if (!read)
                {
                    Read();
                }
                Cfg c;
                if (!cfg.TryGetValue(__instance.EntityClass.entityClassName, out c))
                {
                    return;
                }
                if (IsEntity(__instance, collision))
                {
                    return;
                }
                int n = collision.contactCount;
                if (n <= 0)
                {
                    return;
                }
                // The contact normals are summed and normalised into one average. When opposite
                // normals cancel to almost zero, the contact is ignored.
                Vector3 nrm = Vector3.zero;
                for (int i = 0; i < n; i++)
                {
                    nrm += collision.GetContact(i).normal;
                }
                if (nrm.sqrMagnitude < 1e-8f)
                {
                    return;
                }
                nrm.Normalize();
                // A normal with y above 0.6, about 53 degrees or less from vertical, is treated as
                // ground under the vehicle rather than a wall.
                if (nrm.y > 0.6f)
                {
                    return;
                }
                Vector3 vel = __instance.lastRBVel;
                float spd = vel.magnitude;
                MovementInput mv = __instance.movementInput;
                // Throttle counts only with a driver and forward input above 0.1 either way. fwd
                // is the heading signed by that input, so reversing points it backwards.
                bool thr = __instance.hasDriver && mv != null && Mathf.Abs(mv.moveForward) > 0.1f;
                Vector3 fwd = thr ? __instance.vehicleRB.transform.forward * Mathf.Sign(mv.moveForward) : Vector3.zero;
                // scrape means moving faster than 0.3 m/s with the direction of travel more than
                // 0.3 in cosine into the surface; vgc means throttling into it. At least one of
                // the two must hold.
                bool scrape = spd > 0.3f && Vector3.Dot(vel / spd, -nrm) > 0.3f;
                bool vgc = thr && Vector3.Dot(fwd, -nrm) > 0.3f;
                if (!scrape && !vgc)
                {
                    return;
                }
                // Throttling away from the wall, with a cosine below -0.3, leaves the collision to
                // the game even if the vehicle still drifts into it.
                if (thr && Vector3.Dot(fwd, -nrm) < -0.3f)
                {
                    return;
                }
                __state.on = true;
                __state.mass = __instance.vehicleRB.mass;
                __state.vel = vel;
                __state.hits = __instance.collisionHits.Count;
                __state.limit = c.limit;
                // Damage is the speed above 1.5 m/s times the mass times 0.058333334, and a fifth
                // of that for a stay contact. At 6.5 m/s, 1200 kg gives 5*1200*0.0583 = 350, and a
                // configured 2000 kg gives 583.3.
                __state.van = Mathf.Max(0f, spd - 1.5f) * __state.mass * 0.058333334f * (isStay ? 0.2f : 1f);
                __state.real = Mathf.Max(0f, spd - 1.5f) * c.kg * 0.058333334f * (isStay ? 0.2f : 1f);
                // The mass is swapped only for the original call, and Post puts __state.mass back.
                __instance.vehicleRB.mass = c.kg;
                // driving into the wall under throttle at low speed: the impact counts at
                // 2 m/s along the heading
                if (vgc && spd < 2.0f)
                {
                    // Post restores the saved velocity after the original has used this one.
                    __instance.lastRBVel = fwd * 2f;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[PellavioRam] " + ex.Message);
            }
        }

        public static void SlipPost(EntityVehicle __instance)
        {
            try
            {
                if (__instance == null || __instance.EntityClass == null || __instance.vehicleRB == null || __instance.wheels == null)
                {
                    return;
                }
                if (!read)
                {
                    Read();
                }
                string cn = __instance.EntityClass.entityClassName;
                float engLimW;
                UnityEngine.Rigidbody engRb = __instance.vehicleRB;
                // The timestep is floored at 5 ms so the brake torque below stays bounded.
                float engDt = Mathf.Max(Time.fixedDeltaTime, 5e-3f);
                // engine power limit: above 4 m/s the wheels' drive force times the forward speed is
                // held to the class limit, blended in over the next 2 m/s
                if (drive.TryGetValue(cn, out engLimW))
                {
                    // Only the forward component of the body's speed counts, in either direction.
                    float spd = Mathf.Abs(Vector3.Dot(engRb.velocity, engRb.transform.forward));
                    if (spd > 4f)
                    {
                        float force = 0f;
                        for (int i = 0; i < __instance.wheels.Length; i++)
                        {
                            WheelCollider wc = __instance.wheels[i].wheelC;
                            if (wc != null && wc.enabled && wc.radius > 0.05f)
                            {
                                // Each wheel's drive force is |torque| / radius, summed over the
                                // wheels that are enabled and large enough.
                                force += Mathf.Abs(wc.motorTorque) / wc.radius;
                            }
                        }
                        if (force * spd > engLimW)
                        {
                            // The cut blends in from 4 to 6 m/s. At 5 m/s with 25000 N against a
                            // 100 kW limit, the power is 125 kW and the target factor is 0.8; half
                            // the blend gives 0.9.
                            float scale = Mathf.Lerp(1f, engLimW / (force * spd), Mathf.Clamp01((spd - 4f) / 2f));
                            for (int i = 0; i < __instance.wheels.Length; i++)
                            {
                                WheelCollider wc = __instance.wheels[i].wheelC;
                                if (wc != null)
                                {
                                    // Every wheel with a collider is scaled, including wheels left
                                    // out of the force sum.
                                    wc.motorTorque *= scale;
                                }
                            }
                            powerCuts++;
                        }
                    }
                }
                // Traction control runs only for classes with a ram line, and TcOff turns it off.
                if (!cfg.ContainsKey(cn) || TcOff)
                {
                    return;
                }
                // traction control: a wheel whose rim runs ahead of the ground under it by more than
                // the allowance loses drive torque, or is braked when the torque does not drive the slip
                for (int i = 0; i < __instance.wheels.Length; i++)
                {
                    WheelCollider wc = __instance.wheels[i].wheelC;
                    if (wc == null || !wc.enabled)
                    {
                        continue;
                    }
                    float r = wc.radius;
                    if (r < 0.05f)
                    {
                        continue;
                    }
                    Transform t = wc.transform;
                    // The rolling direction is the wheel's forward turned by its steer angle about
                    // its up axis.
                    Vector3 dir = Quaternion.AngleAxis(wc.steerAngle, t.up) * t.forward;
                    float ground = Vector3.Dot(engRb.GetPointVelocity(t.position), dir);
                    // rotationSpeed is in degrees per second, so converting to radians and
                    // multiplying by the radius gives the rim speed in m/s.
                    float rim = wc.rotationSpeed * Mathf.Deg2Rad * r;
                    float slip = rim - ground;
                    // The allowance is 2 m/s plus a quarter of the ground speed, so a ground speed
                    // of 8 m/s allows 4 m/s of slip.
                    float allow = 2f + 0.25f * Mathf.Abs(ground);
                    float over = slip * Mathf.Sign(rim);
                    // A wheel is left alone when its rim barely turns, its slip is within the
                    // allowance, or its rim is not faster than the ground under it.
                    if (Mathf.Abs(rim) < 0.05f || over <= allow || Mathf.Abs(rim) <= Mathf.Abs(ground))
                    {
                        continue;
                    }
                    // When the torque pushes the same way as the slip, it is scaled down linearly
                    // and reaches zero at twice the allowance. With allow 4 and over 6, the factor
                    // is 1 - 2/4 = 0.5.
                    if (wc.motorTorque * slip > 0f)
                    {
                        wc.motorTorque *= Mathf.Clamp01(1f - (over - allow) / allow);
                    }
                    else
                    {
                        // Otherwise the brake is sized to remove half the excess rim speed in one
                        // step. A 20 kg wheel of radius 0.4 with excess 2 at dt 0.02 needs 400;
                        // the result is capped at 50000 and never lowers a brake already set.
                        float brake = 0.5f * wc.mass * r * (over - allow) / engDt;
                        wc.brakeTorque = Mathf.Max(wc.brakeTorque, Mathf.Min(brake, 50000f));
                    }
                    slipCuts++;
                }
            }
            catch (Exception) { }
        }

        // Prefix: the original runs for unlisted classes and while the driver throttles the way
        // the vehicle is moving; otherwise it is skipped.
        public static bool RevertPre(EntityVehicle __instance)
        {
            try
            {
                if (__instance == null || __instance.EntityClass == null)
                {
                    return true;
                }
                if (!read)
                {
                    Read();
                }
                if (!cfg.ContainsKey(__instance.EntityClass.entityClassName))
                {
                    return true;
                }
                MovementInput mv = __instance.movementInput;
                Vector3 vel = __instance.lastRBVel;
                // Only horizontal velocity counts, and a speed of 0.1 m/s or less never counts as
                // throttling in the direction of motion.
                vel.y = 0f;
                if (__instance.hasDriver && mv != null && Mathf.Abs(mv.moveForward) > 0.1f && vel.sqrMagnitude > 0.01f)
                {
                    Vector3 fwd = __instance.vehicleRB.transform.forward * Mathf.Sign(mv.moveForward);
                    fwd.y = 0f;
                    if (Vector3.Dot(fwd, vel) > 0f)
                    {
                        return true;
                    }
                }
                revertSkips++;
                return false;
            }
            catch (Exception)
            {
                // If this prefix throws, the original runs.
                return true;
            }
        }

        public static void Post(EntityVehicle __instance, ref St __state)
        {
            // Nothing to undo when Pre did not act on this collision.
            if (!__state.on)
            {
                return;
            }
            try
            {
                // The mass and velocity go back before the hits are examined, whatever the outcome
                // below.
                __instance.vehicleRB.mass = __state.mass;
                __instance.lastRBVel = __state.vel;
                List<WorldRayHitInfo> hh = __instance.collisionHits;
                List<ContactPoint> pp = __instance.contactPoints;
                bool blk = false;
                // Only the hits added during this call, at or above the saved count, are scanned,
                // newest first, for a block whose MaxDamage exceeds the class limit.
                for (int i = hh.Count - 1; i >= __state.hits && i >= 0; i--)
                {
                    Block b = hh[i].hit.blockValue.Block;
                    if (b != null && b.MaxDamage > __state.limit)
                    {
                        blk = true;
                        break;
                    }
                }
                // keep is the lesser of the two damage figures; for example, van 350 and real
                // 583.3 give 350.
                float keep = Mathf.Min(__state.van, __state.real);
                if (blk && keep >= 2f)
                {
                    // a block sturdier than the class limit was hit: the damage is the lesser of
                    // the vanilla and the real-mass figure
                    __instance.collisionBlockDamage = keep;
                    vanillaKept++;
                }
                else if (blk)
                {
                    // too little for that: this collision's hits on the sturdier blocks are dropped
                    for (int i = hh.Count - 1; i >= __state.hits && i >= 0; i--)
                    {
                        Block b = hh[i].hit.blockValue.Block;
                        if (b != null && b.MaxDamage > __state.limit)
                        {
                            hh.RemoveAt(i);
                            // The contact point at the same index is removed too, when the list is
                            // that long.
                            if (i < pp.Count)
                            {
                                pp.RemoveAt(i);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[PellavioRam] " + ex.Message);
            }
        }
    }
}
