/*
 * Tracks one drive at a time from Update, which polls every 0.1 s. When the local player's driven
 * vehicle changes, the current record is closed with Finish and a new one opened with Begin. Each
 * poll adds to distance, top speed, lateral g, roll, slide and wheel-lift figures. Finish writes a
 * single log line, and OnDestroy calls it so a drive still in progress is not lost when the
 * component goes away.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace BriteNor
{
    /// <summary>
    /// While the local player drives a registered vehicle, samples its motion
    /// ten times a second and logs a summary of the drive when it ends.
    /// </summary>
    public class MzDriveSum : MonoBehaviour
    {
        private EntityVehicle veh;
        private string cls;
        private float t0;
        /// <summary>
        /// Time of the next sample. Samples are 0.1 s apart, which is why slideT and liftT grow by
        /// 0.1 per qualifying sample.
        /// </summary>
        private float next;
        private float dist;
        private float vmax;
        private float latMax;
        private float slideT;
        private float slideMax;
        private float rollMax;
        private float liftT;
        private int corners;
        /// <summary>
        /// A corner is counted when lateral g rises above 0.5. The next one can only count after g
        /// has dropped below 0.3.
        /// </summary>
        private bool inCorner;
        private bool rolled;
        private Vector3 lastPos;

        private void Update()
        {
            if (Time.time < next)
                return;
            next = Time.time + 0.1f;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            EntityVehicle now = player != null ? player.AttachedToEntity as EntityVehicle : null;
            if (now != null)
            {
                // only the driver's seat of a registered vehicle counts
                if (now.EntityClass == null ||
                    !MzCoreReg.Classes.Contains(now.EntityClass.entityClassName) ||
                    now.FindAttachSlot(player) != 0)
                    now = null;
            }
            // Switching vehicle or seat, or getting out, closes the old record before any new one
            // opens.
            if (now != veh)
            {
                Finish();
                if (now != null)
                    Begin(now);
            }
            if (veh == null)
                return;
            try
            {
                Rigidbody rb = veh.vehicleRB;
                Transform body = rb != null ? rb.transform : veh.transform;
                Vector3 velocity = rb != null ? rb.velocity : Vector3.zero;
                float speed = velocity.magnitude;
                vmax = Mathf.Max(vmax, speed);
                dist += (body.position - lastPos).magnitude;
                lastPos = body.position;
                // Lateral acceleration is estimated as speed × yaw rate, in g. For example, 20 m/s
                // at 0.25 rad/s gives 5 m/s², about 0.51 g.
                float lat = Mathf.Abs(speed * (rb != null ? rb.angularVelocity.y : 0f)) / 9.81f;
                latMax = Mathf.Max(latMax, lat);
                if (lat > 0.5f && !inCorner)
                {
                    corners++;
                    inCorner = true;
                }
                else if (lat < 0.3f)
                {
                    inCorner = false;
                }
                // Roll angle comes from the height of the body's right axis; for example, right.y
                // 0.5 gives 30 degrees.
                float roll = Mathf.Abs(Mathf.Asin(Mathf.Clamp(body.right.y, -1f, 1f)) * Mathf.Rad2Deg);
                rollMax = Mathf.Max(rollMax, roll);
                // A tilt of more than about 70 degrees from upright marks a rollover, and the flag
                // stays set for the rest of the drive.
                if (Vector3.Dot(body.up, Vector3.up) < 0.34f)
                    rolled = true;
                // Slide and wheel-lift are measured only above 7 m/s (25.2 km/h).
                if (speed > 7f)
                {
                    Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
                    Vector3 fwd = new Vector3(body.forward.x, 0f, body.forward.z);
                    // Velocity pointing backwards is flipped, so slip is the angle to the body
                    // axis in either direction, 0 to 90 degrees.
                    float slip = Vector3.Angle(fwd, Vector3.Dot(flat, fwd) >= 0f ? flat : -flat);
                    if (slip > 8f)
                    {
                        slideT += 0.1f;
                        slideMax = Mathf.Max(slideMax, slip);
                    }
                    int grounded = 0;
                    int total = 0;
                    if (veh.wheels != null)
                    {
                        foreach (EntityVehicle.Wheel w in veh.wheels)
                        {
                            if (w == null)
                                continue;
                            total++;
                            if (w.isGrounded)
                                grounded++;
                        }
                    }
                    // Any wheel off the ground counts the whole sample.
                    if (total > 0 && grounded < total)
                        liftT += 0.1f;
                }
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioDrive] " + e.Message);
                // A failure drops the record without logging it. If the player is still driving,
                // the next poll starts a new one through Begin.
                veh = null;
            }
        }

        private void Begin(EntityVehicle v)
        {
            veh = v;
            cls = v.EntityClass.entityClassName;
            t0 = Time.time;
            dist = vmax = latMax = slideT = slideMax = rollMax = liftT = 0f;
            corners = 0;
            inCorner = rolled = false;
            lastPos = (v.vehicleRB != null ? v.vehicleRB.transform : v.transform).position;
        }

        private void Finish()
        {
            if (veh == null)
                return;
            float secs = Time.time - t0;
            // veh is cleared before the length checks, so short drives are ended as well as left
            // unlogged.
            veh = null;
            // Drives shorter than 5 s or 20 m are not logged.
            if (secs < 5f || dist < 20f)
                return;
            // Invariant culture keeps a decimal point in the log line. vmax × 3.6 converts m/s to
            // km/h.
            Log.Out(string.Format(CultureInfo.InvariantCulture,
                "[PellavioDrive] {0}: {1:F0} s, {2:F0} m, top {3:F0} km/h, hardest corner {4:F2} g, corners over 0.5 g {5}, sliding {6:F1} s (worst {7:F0} deg), max roll {8:F0} deg, wheel off the ground {9:F1} s{10}",
                cls, secs, dist, vmax * 3.6f, latMax, corners, slideT, slideMax, rollMax, liftT,
                rolled ? ", ROLLED OVER" : ""));
        }

        private void OnDestroy()
        {
            Finish();
        }
    }
}
