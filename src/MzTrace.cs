/*
 * Appends driving samples to a CSV file in the game's user logs folder. Update is throttled by
 * next and looks only at the primary player's vehicle. The writer is opened on the first sample
 * and flushed at most every ten seconds. OnDestroy closes it, and any failure disables the
 * component, which ends the trace.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BriteNor
{
    // Writes a drive trace as CSV four times a second while the local player
    // sits in one of the registered car classes. Attaches only when
    // PELLAVIO_DEBUG is 1.
    public class MzTrace : MonoBehaviour
    {
        public static void Start(GameObject host)
        {
            if (Environment.GetEnvironmentVariable("PELLAVIO_DEBUG") == "1") host.AddComponent<MzTrace>();
        }

        /// <summary>
        /// w stays null until the first sample, so no file appears unless the player drives a
        /// listed class.
        /// </summary>
        StreamWriter w;
        float next, flush;
        string file;

        void Update()
        {
            if (Time.time < next) return;
            // next moves on even when no row is written, so the checks run at most every quarter
            // second.
            next = Time.time + 0.25f;
            var gm = GameManager.Instance;
            var world = gm != null ? gm.World : null;
            var me = world != null ? world.GetPrimaryPlayer() : null;
            var veh = me != null ? me.AttachedToEntity as EntityVehicle : null;
            // Only classes named in MzCoreReg.Classes are traced.
            if (veh == null || veh.EntityClass == null || !MzCoreReg.Classes.Contains(veh.EntityClass.entityClassName)) return;
            // A failure is logged once and sets enabled to false, which stops Update for good.
            try
            {
                if (w == null)
                {
                    string dir = System.IO.Path.Combine(GameIO.GetUserGameDataDir(), "logs");
                    Directory.CreateDirectory(dir);
                    file = System.IO.Path.Combine(dir, "Pellavio_Drive.csv");
                    // Appending keeps rows from earlier sessions, and the header is written only
                    // into a new file.
                    bool writeHead = !System.IO.File.Exists(file);
                    w = new StreamWriter(file, true, Encoding.UTF8);
                    if (writeHead) w.WriteLine("time,class,seat,speed,fwd,wheelDir,steerMax,frontWheelAngle,roll,pitch,yawRate,throttle,brake,grounded,hipsX,hipsY,hipsZ,headX,headY,headZ");
                }

                var rb = veh.vehicleRB;
                Transform body = rb != null ? rb.transform : veh.transform;
                Vector3 vel = rb != null ? rb.velocity : Vector3.zero;
                int slot = veh.FindAttachSlot(me);
                int grounded = 0;
                float fWheel = 0f;
                if (veh.wheels != null)
                {
                    foreach (var x in veh.wheels)
                        if (x != null && x.isGrounded) grounded++;
                    // fWheel is the first wheel's actual collider angle, for comparison with
                    // wheelDir after any cap.
                    if (veh.wheels.Length > 0 && veh.wheels[0].wheelC != null) fWheel = veh.wheels[0].wheelC.steerAngle;
                }
                Vector3 hips = Vector3.zero, head = Vector3.zero;
                // Bone positions are taken in the vehicle's space. A missing bone is logged as
                // zero.
                Transform th = Find(me.transform, "Hips"), hd = Find(me.transform, "Head");
                if (th != null) hips = veh.transform.InverseTransformPoint(th.position);
                if (hd != null) head = veh.transform.InverseTransformPoint(hd.position);

                // The invariant culture keeps the decimal point a dot, so commas stay column
                // separators.
                var ci = CultureInfo.InvariantCulture;
                // Roll and pitch come from the y components of the body's right and forward axes,
                // clamped before Asin.
                w.WriteLine(string.Join(",", new string[] {
                    Time.time.ToString("F2", ci), veh.EntityClass.entityClassName, slot.ToString(),
                    vel.magnitude.ToString("F2", ci), Vector3.Dot(vel, body.forward).ToString("F2", ci),
                    veh.wheelDir.ToString("F2", ci), veh.vehicle.SteerAngleMax.ToString("F1", ci), fWheel.ToString("F2", ci),
                    (Mathf.Asin(Mathf.Clamp(body.right.y, -1, 1)) * Mathf.Rad2Deg).ToString("F1", ci),
                    (Mathf.Asin(Mathf.Clamp(body.forward.y, -1, 1)) * Mathf.Rad2Deg).ToString("F1", ci),
                    (rb != null ? rb.angularVelocity.y : 0f).ToString("F2", ci),
                    veh.vehicle.CurrentMotorTorquePercent.ToString("F2", ci), veh.vehicle.CurrentIsBreak ? "1" : "0", grounded.ToString(),
                    hips.x.ToString("F4", ci), hips.y.ToString("F4", ci), hips.z.ToString("F4", ci),
                    head.x.ToString("F4", ci), head.y.ToString("F4", ci), head.z.ToString("F4", ci)
                }));
                // flush starts at 0, so the first row is flushed at once and later rows every ten
                // seconds.
                if (Time.time > flush) { w.Flush(); flush = Time.time + 10f; }
            }
            catch (Exception e) { Log.Warning("[PellavioTrace] " + e.Message); enabled = false; }
        }

        /// <summary>
        /// A depth-first search from t that returns the first transform with exactly that name, or
        /// null.
        /// </summary>
        static Transform Find(Transform t, string n)
        {
            if (t.name == n) return t;
            for (int i = 0; i < t.childCount; i++) { var r = Find(t.GetChild(i), n); if (r != null) return r; }
            return null;
        }

        /// <summary>
        /// OnDestroy closes the file, while OnApplicationQuit only flushes it.
        /// </summary>
        void OnDestroy() { if (w != null) { w.Flush(); w.Dispose(); } }
        void OnApplicationQuit() { if (w != null) w.Flush(); }
    }
}
