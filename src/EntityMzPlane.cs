/*
 * Flies a driveable vehicle as an aircraft and animates everything attached to it. Each frame
 * Update runs, in a fixed order, the stealth and ejection checks, the moving parts, cargo,
 * parking, engine sound, the HUD and the debug log, and then the landing gear. Each physics step
 * PhysicsInputMove runs PlanePhysics, which turns keys (or the Auto hook) into thrust, lift, drag
 * and steering torque. Init reads the flight model and the part lists from the vehicle properties
 * first, and PartsFind binds the named parts on first use. Tied cargo and parked aircraft sit in
 * static lists shared by every instance, so the camera hook and the collision filter can reach
 * them.
 */
namespace BriteNor
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using UnityEngine;

    /// <summary>
    /// A driveable entity whose rigidbody is pushed by its own flight model rather than by wheel
    /// torque: the wheels only brake and steer, and they are switched off while the gear is up.
    /// Most public fields are tuning values whose defaults Init may override. The rest are live
    /// state, such as throttle, gear position and inputs, that the sound, HUD and part animation
    /// below read back.
    /// </summary>
    public class EntityMzPlane : EntityDriveable
    {
        // cargo: vehicles that come to rest inside the hull with the cargo doors shut are tied
        // down and posed every frame at the same spot relative to the aircraft.
        private readonly List<Tied> cargo = new List<Tied>();
        /// <summary>
        /// Time of the first CargoTick; -1 until then. No cargo scan runs during the first three
        /// seconds after it.
        /// </summary>
        private float cargoBorn = -1f;
        /// <summary>
        /// For each candidate entity id: the time of the last scan that saw it and its position in
        /// the hull model's local space. Two matching entries in a row tie the vehicle down.
        /// </summary>
        private readonly Dictionary<int, KeyValuePair<float, Vector3>> cargoSeen = new Dictionary<int, KeyValuePair<float, Vector3>>();
        private readonly HashSet<int> cargoWoke = new HashSet<int>();  // crates woken once; judged at rest after that
        /// <summary>
        /// Earliest Time.time for the next cargo scan; scans run at most every 0.5 s.
        /// </summary>
        private float cargoScanAt;
        /// <summary>
        /// This aircraft's colliders, collected on the first tie and reused. Every tied vehicle's
        /// colliders are set to ignore all of them.
        /// </summary>
        private Collider[] cargoMine;

        // the moving parts of the aircraft, all of them optional and matched by name on the model:
        // what spins, what opens, what deflects, and how its turbine spools.

        private class Spin
        {
            public string name;
            public Transform t;
            public Vector3 axis;
            /// <summary>
            /// Revolutions per minute at full rotor speed; PartsTick turns this into degrees per
            /// frame.
            /// </summary>
            public float rpm;
            /// <summary>
            /// When set, the speed is also scaled from 25% at zero throttle to 100% at full
            /// throttle.
            /// </summary>
            public bool byThrottle;
        }

        private readonly List<Spin> spins = new List<Spin>();

        /// <summary>
        /// One hinged or sliding part. The open state is stored per key in doorOpen, so every door
        /// bound to the same key opens and shuts together.
        /// </summary>
        private class Door
        {
            public string name;
            public Transform t;
            public KeyCode key;
            public Vector3 axis;
            public Vector3 slide;    // a slide door runs from rest by this offset, in its parent's space
            /// <summary>
            /// Hinge angle at full travel, in degrees; slide doors do not use it.
            /// </summary>
            public float deg;
            public float secs;       // time for the full travel, seconds
            /// <summary>
            /// Current travel, from 0 shut to 1 open, advanced by PartsTick at 1/secs per second.
            /// </summary>
            public float f;
            /// <summary>
            /// Local rotation and position captured when the part is found. Every pose is computed
            /// as rest plus an offset, so repeated frames never add up errors.
            /// </summary>
            public Quaternion rest;
            public Vector3 restPos;
            public bool isSlide;     // false: the part hinges about the axis; true: it slides
            public Transform col;          // the Col_ part that must follow
            public Quaternion colRest;
            public Vector3 colRestPos;
            /// <summary>
            /// Start of the part's window: it stays at rest until f passes from, and reaches full
            /// travel at to. Example: from 0.5, to 1 and secs 2 keep the part still for one second,
            /// then move it over the next second.
            /// </summary>
            public float from;
            public float to = 1f;    // window of the travel this part moves in
        }

        private readonly List<Door> doors = new List<Door>();

        /// <summary>
        /// A control surface that deflects about one local axis with the pilot's pitch, roll or yaw
        /// input.
        /// </summary>
        private class Surf
        {
            public string name;
            public Transform t;
            public Vector3 axis;
            /// <summary>
            /// Deflection at full input, in degrees; the sign of the input picks the direction.
            /// </summary>
            public float deg;
            public int input;        // 0 pitch, 1 roll, 2 yaw
            public Quaternion rest;
            public float now;        // -1..1, eased so a flap does not snap
        }

        private readonly List<Surf> surfs = new List<Surf>();
        /// <summary>
        /// Wanted state per door key; a key that is missing reads as shut. Both the cargo check and
        /// PartsTick read it.
        /// </summary>
        private readonly Dictionary<KeyCode, bool> doorOpen = new Dictionary<KeyCode, bool>();

        /// <summary>
        /// Set by PartsFind on its first run, so the name lookups happen once; parts missing at
        /// that moment stay missing.
        /// </summary>
        private bool partsFound;
        /// <summary>
        /// Spin factor from 0 to 1 that follows the engine state, reaching full in rotorSpool
        /// seconds (never less than 0.5).
        /// </summary>
        public float rotorSpeed;
        public float rotorSpool = 6f;

        protected const float G = 9.81f;
        protected const float Deg = Mathf.PI / 180f;            // the physics below is written in radians
        /// <summary>
        /// Angle of attack, in radians, at which the lift factor peaks at 1; past it, lift falls
        /// off.
        /// </summary>
        private const float StallAoA = 14f * Deg;                // reference angle of attack for the stall
        private const float Incidence = 2f * Deg;                // wing incidence: an aircraft flies with its nose up
        /// <summary>
        /// At about 1 g of lift this adds 0.06 × 9.81 ≈ 0.59 m/s² of drag. The profile drag
        /// calibration in PlanePhysics subtracts the same amount from thrust.
        /// </summary>
        private const float InducedPerLift = 0.06f;              // induced drag per unit of lift
        /// <summary>
        /// Example: from zero, the lever takes two seconds to reach full.
        /// </summary>
        private const float LeverRate = 0.5f;                    // throttle lever travel per second
        /// <summary>
        /// Height above ground, in metres, that must be exceeded for stealth.
        /// </summary>
        public const float StealthAgl = 50f;
        /// <summary>
        /// Seconds the eject key must be held without release.
        /// </summary>
        private const float EjectHold = 1f;
        /// <summary>
        /// Height, in metres, that the ejected pilot is thrown up to.
        /// </summary>
        private const float EjectApex = 30f;
        /// <summary>
        /// Width of a HUD line in metres on the glass plate, about 1.1 mm.
        /// </summary>
        private const float HudLine = 0.0011f;

        // flight model, read from the vehicle properties
        public float topSpeed = 95f;
        /// <summary>
        /// Forward speed at which the wing lifts exactly 1 g at the stall angle. Lift, control
        /// authority and the speed at which the nose may lift on the ground are all scaled by it.
        /// </summary>
        public float stallSpeed = 36f;
        /// <summary>
        /// Acceleration at full throttle in m/s². It is applied as an acceleration, so the
        /// aircraft's mass never changes it.
        /// </summary>
        public float thrustAccel = 11f;
        /// <summary>
        /// Cap on lift, in multiples of g.
        /// </summary>
        public float maxG = 6f;
        public float pitchRate = 40f;
        public float rollRate = 110f;
        public float yawRate = 18f;
        /// <summary>
        /// Throttle change per second toward the lever while rising; spoolDown is the rate while
        /// falling. With 0.35 and 0.25, idle to full takes about 2.9 s and full to idle takes 4 s.
        /// </summary>
        public float spoolUp = 0.35f;
        public float spoolDown = 0.25f;
        public float idleThrottle = 0.05f;
        /// <summary>
        /// Extra drag in m/s² while the brake is held.
        /// </summary>
        public float airBrake = 8f;
        /// <summary>
        /// Brake torque given to every wheel while braking or parked.
        /// </summary>
        public float wheelBrake = 3000f;
        /// <summary>
        /// The gear retracts when climbing through this height at flying speed, and extends when
        /// descending through gearDownAlt. Init keeps the down height below the up height, so the
        /// two never overlap.
        /// </summary>
        public float gearUpAlt = 30f;
        public float gearDownAlt = 20f;
        /// <summary>
        /// Seconds for the full gear travel; Update uses no less than 0.5.
        /// </summary>
        public float gearSeconds = 5f;
        /// <summary>
        /// Centre of mass along the body axis, in metres. NaN means PlaceCom works it out from the
        /// wheels.
        /// </summary>
        public float comZ = float.NaN;

        /// <summary>
        /// The M/Gear animator is used only when this is set.
        /// </summary>
        public bool retractGear;
        /// <summary>
        /// When set, retracted legs stop rendering near the end of their travel.
        /// </summary>
        public bool gearHideUp;
        public bool stealthOn;
        public bool ejectOn = true;
        public string sndMod = "";
        public string sndBundle = "";
        public string sndPrefix = "";
        public string bay = "";
        public string lightSpec = "";
        /// <summary>
        /// Four corners of the HUD glass in the body mesh's local space, in order around the quad;
        /// null means no HUD.
        /// </summary>
        public Vector3[] hudPlate;
        public Vector3 gunnerSight;
        public bool gunnerSightSet;
        public float gunnerAxis;
        /// <summary>
        /// Stays -1 unless airGunnerCone is given; gunnerSeat likewise stays -1 without
        /// airGunnerSeat.
        /// </summary>
        public float gunnerCone = -1f;
        public int gunnerSeat = -1;
        /// <summary>
        /// Weapon type ids from airWeapons that MzAirWeapons.Has accepted; null when the property
        /// is empty.
        /// </summary>
        public int[] weaponTypes;
        /// <summary>
        /// Parallel arrays with one entry per airStations item: position, tilt, centred flag,
        /// allowed weapon types (null when no list is given), roll, and the mode letter (a space
        /// when there is none).
        /// </summary>
        public Vector3[] stations;
        public float[] stationTilt;
        public bool[] stationAxis;
        public int[][] stationAllow;
        public float[] stationRoll;
        public char[] stationMode;
        public bool storesOnModel;
        public bool hasPodColor;
        public Color podColor = Color.white;

        /// <summary>
        /// Engine output from 0 to 1 that spools toward the lever. It drives thrust, the sound mix
        /// and throttle-bound spinning parts.
        /// </summary>
        public float throttle;
        /// <summary>
        /// Commanded throttle from 0 to 1, set by the pilot's keys or by Auto; the flight data
        /// strip shows this value.
        /// </summary>
        public float lever;
        /// <summary>
        /// Gear position from 0 (down) to 1 (up); wheel colliders are enabled only below 0.05.
        /// </summary>
        public float gearT;
        public bool gearWantUp;
        public bool stealthy;
        /// <summary>
        /// Next Time.time for the stealth and height check.
        /// </summary>
        private float stealthNext;
        /// <summary>
        /// Seconds the eject key has been held so far.
        /// </summary>
        private float zHeld;
        /// <summary>
        /// Next Time.time for the gear's height sample.
        /// </summary>
        private float aglNext;
        /// <summary>
        /// Last good height above ground; -1 until a reading is taken. It keeps its previous value
        /// when the ray finds nothing.
        /// </summary>
        public float aglNow = -1f;
        /// <summary>
        /// Previous gear height sample; the gear reacts only to a change between two samples.
        /// </summary>
        private float lastAgl = -1f;
        protected bool brakeHeld;
        /// <summary>
        /// On the wheels with the lever at zero and not steering: thrust is withheld and the wheel
        /// brakes are applied.
        /// </summary>
        protected bool parked;
        /// <summary>
        /// Set while steering on the ground. It is read in the next physics step, so a turning
        /// aircraft does not count as parked.
        /// </summary>
        protected bool groundTurn;
        /// <summary>
        /// Last control inputs, -1 to 1, kept for the control surfaces and the nose wheel steering.
        /// </summary>
        public float inPitch;
        public float inRoll;
        public float inYaw;
        /// <summary>
        /// The aircraft's own colliders, collected in Init; the height ray skips them.
        /// </summary>
        protected readonly List<Collider> own = new List<Collider>();

        public int CargoCount => this.cargo.Count;

        /// <summary>
        /// True only when every found door sharing the first door's key is wanted shut and fully
        /// closed. It is false when there are no doors or none of those parts was found. Doors on
        /// other keys are ignored, so the first airDoors entry (or the first airSlide entry when
        /// airDoors is empty) decides which door counts as the cargo door.
        /// </summary>
        private bool CargoDoorsShut()
        {
            if (this.doors.Count == 0)
            {
                return false;
            }
            KeyCode key = this.doors[0].key;
            bool found = false;
            foreach (Door d in this.doors)
            {
                if (d.t == null || d.key != key)
                {
                    continue;
                }
                found = true;
                bool want;
                this.doorOpen.TryGetValue(d.key, out want);
                if (want || d.f > 0f)
                {
                    return false;
                }
            }
            return found;
        }

        private class Tied
        {
            /// <summary>
            /// The tied vehicle; lp and lr below are its pose relative to the hull model.
            /// </summary>
            public EntityVehicle v;
            public Vector3 lp; public Quaternion lr;  // exact pose in the hull: never re-measured
            public Collider[] vc;                     // the tied vehicle's colliders
            public EntityMzPlane on;                  // the aircraft it rides: the camera pass needs it
        }

        /// <summary>
        /// Every tied vehicle across all aircraft; the static camera hook walks this list every
        /// frame.
        /// </summary>
        private static readonly List<Tied> cargoAll = new List<Tied>();
        /// <summary>
        /// Set once Camera.onPreCull has been hooked; the hook is never removed.
        /// </summary>
        private static bool cargoHooked;

        /// <summary>
        /// Linear search over the cargo of all aircraft, so one vehicle is never tied into two
        /// hulls.
        /// </summary>
        private static bool CargoIsTied(EntityVehicle v)
        {
            foreach (Tied t in cargoAll)
            {
                if (t.v == v)
                {
                    return true;
                }
            }
            return false;
        }

        // true when the nearest collider along the ray, other than the vehicle's own, belongs to this aircraft
        private bool CargoRayMine(EntityVehicle v, Vector3 from, Vector3 dir, float len)
        {
            float best = float.MaxValue;
            Collider first = null;
            foreach (RaycastHit h in Physics.RaycastAll(from, dir, len, ~0, QueryTriggerInteraction.Ignore))
            {
                Collider c = h.collider;
                if (c == null)
                {
                    continue;
                }
                // Hits on the probed vehicle's own rigidbody or on anything parented under it are
                // skipped, so the ray looks past it.
                if (c.attachedRigidbody != null && c.attachedRigidbody == v.vehicleRB)
                {
                    continue;
                }
                if (!c.transform.IsChildOf(v.transform) && h.distance < best)
                {
                    best = h.distance;
                    first = c;
                }
            }
            // Nothing hit, or a first hit on a collider without this aircraft's rigidbody, both
            // count as not inside.
            return first != null && this.vehicleRB != null && first.attachedRigidbody == this.vehicleRB;
        }

        /// <summary>
        /// Parked means no driver, RBActive off and a kinematic rigidbody. ParkTick clears
        /// RBActive, and ParkedSkip reads this to filter collisions.
        /// </summary>
        public bool Parked => !this.hasDriver && !this.RBActive && this.vehicleRB != null && this.vehicleRB.isKinematic;

        /// <summary>
        /// Aircraft registered by ParkTick; ParkedSkip finds them by rigidbody and prunes destroyed
        /// entries.
        /// </summary>
        private static readonly List<EntityMzPlane> parkAll = new List<EntityMzPlane>();
        /// <summary>
        /// Seconds the aircraft has been calm in a row; parkLook is the next time a parked aircraft
        /// checks what is under it.
        /// </summary>
        private float parkT;
        private float parkLook;

        /// <summary>
        /// Keeps tied cargo in place and looks for new cargo. Each frame, a tied vehicle is dropped
        /// if it is gone, if the cargo doors stop being shut, or if someone mounts it; otherwise it
        /// is posed again at its stored spot. While the doors are shut, a scan every 0.5 s checks
        /// each vehicle within 45 m. A vehicle qualifies if it moves with the hull, has this
        /// aircraft both under and over it, and holds still in the hull across two scans; CargoTie
        /// then takes it.
        /// </summary>
        private void CargoTick()
        {
            if (GameManager.IsDedicatedServer || this.vehicleRB == null || this.ModelTransform == null)
            {
                return;
            }
            if (this.cargoBorn < 0f)
            {
                this.cargoBorn = Time.time;
            }
            // Holds whether the cargo doors are shut; when they are not, every tied vehicle is let
            // go in the loop below.
            bool open = this.CargoDoorsShut();
            // Walks backwards so that CargoDrop can remove entries during the loop.
            for (int i = this.cargo.Count - 1; i >= 0; i--)
            {
                Tied t = this.cargo[i];
                EntityVehicle v = t.v;
                if (v == null || v.IsDead() || v.vehicleRB == null || v.ModelTransform == null)
                {
                    // No wake here: there is no valid vehicle left to hand back to physics.
                    this.CargoDrop(i, false, "gone");
                    continue;
                }
                if (!open)
                {
                    this.CargoDrop(i, true, "door opened");
                    continue;
                }
                if (v.HasDriver || v.GetFirstAttached() != null)
                {
                    this.CargoDrop(i, true, "mounted");
                    continue;
                }
                this.CargoPose(t, true);
            }
            // While the doors are not shut nothing is tracked, so a vehicle must settle again
            // after they close.
            if (!open)
            {
                if (this.cargoSeen.Count > 0)
                {
                    this.cargoSeen.Clear();
                }
                if (this.cargoWoke.Count > 0)
                {
                    this.cargoWoke.Clear();
                }
                return;
            }
            if (Time.time < this.cargoScanAt)
            {
                return;
            }
            if (Time.time - this.cargoBorn < 3f)
            {
                return;
            }
            this.cargoScanAt = Time.time + 0.5f;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null)
            {
                return;
            }
            Vector3 here = this.position;
            const float reach = 45f;
            foreach (Entity e in world.Entities.list)
            {
                EntityVehicle o = e as EntityVehicle;
                // Skips this aircraft, remote copies, wrecks, vehicles in use or with someone
                // attached, anything beyond 45 m, and anything already tied in any aircraft.
                if (o == null || o == this || o.isEntityRemote || o.IsDead() || o.vehicleRB == null || o.ModelTransform == null || (e.position - here).sqrMagnitude > reach * reach || o.HasDriver || o.GetFirstAttached() != null || CargoIsTied(o))
                {
                    continue;
                }
                // Another aircraft that carries cargo is skipped when it weighs more than four
                // times this one.
                if (o is EntityMzPlane other && other.CargoCount > 0)
                { if (other.vehicleRB != null && other.vehicleRB.mass > this.vehicleRB.mass * 4f) continue; }
                // Probe point half a metre above the vehicle's model origin, along its up axis.
                Vector3 probe = o.ModelTransform.position + o.ModelTransform.up * 0.5f;
                // Velocity relative to the hull at the probe point, with a kinematic vehicle
                // counted as still. It must stay under 0.5 m/s (0.25 squared).
                Vector3 r = (o.vehicleRB.isKinematic ? Vector3.zero : o.vehicleRB.velocity) - this.vehicleRB.GetPointVelocity(probe);
                if (r.sqrMagnitude > 0.25f)
                {
                    continue;
                }
                // Inside means the first thing within 3 m below and the first thing within 12 m
                // above both belong to this aircraft's rigidbody.
                if (!this.CargoRayMine(o, probe, Vector3.down, 3f) || !this.CargoRayMine(o, probe, Vector3.up, 12f))
                {
                    continue;
                }
                // a sleeping vehicle is woken once first, so it settles on the floor before it is judged
                if (!o.RBActive && this.cargoWoke.Add(o.entityId))
                {
                    o.RBActive = true;
                    o.vehicleRB.isKinematic = false;
                    o.RBNoDriverSleepTime = 0f;
                    o.vehicleRB.WakeUp();
                    this.cargoSeen.Remove(o.entityId);
                    continue;
                }
                Vector3 mine = this.ModelTransform.InverseTransformPoint(o.ModelTransform.position);
                // tied down once it has held still relative to the hull across two scans
                bool prev = this.cargoSeen.TryGetValue(o.entityId, out KeyValuePair<float, Vector3> sn) && Time.time - sn.Key < 1.2f && (sn.Value - mine).sqrMagnitude < 0.0004f;
                this.cargoSeen[o.entityId] = new KeyValuePair<float, Vector3>(Time.time, mine);
                if (prev)
                {
                    this.cargoSeen.Remove(o.entityId);
                    this.CargoTie(o);
                }
            }
        }

        /// <summary>
        /// Records the vehicle's pose relative to the hull model and clears its RBActive. It
        /// switches off collisions between every pair of its colliders and the aircraft's, so it
        /// can ride inside without pushing the hull. The first tie of any aircraft also hooks
        /// Camera.onPreCull, which then serves every aircraft.
        /// </summary>
        private void CargoTie(EntityVehicle v)
        {
            Transform mine = this.ModelTransform;
            Tied t = new Tied
            {
                v = v,
                on = this,
                lp = mine.InverseTransformPoint(v.ModelTransform.position),
                lr = Quaternion.Inverse(mine.rotation) * v.ModelTransform.rotation
            };
            // Collected again when the cache is empty or its first collider has been destroyed.
            if (this.cargoMine == null || this.cargoMine.Length == 0 || this.cargoMine[0] == null)
            {
                this.cargoMine = this.PhysicsTransform != null ? this.PhysicsTransform.GetComponentsInChildren<Collider>(true) : new Collider[0];
            }
            t.vc = v.PhysicsTransform != null ? v.PhysicsTransform.GetComponentsInChildren<Collider>(true) : new Collider[0];
            foreach (Collider a in t.vc)
            {
                if (a == null) continue;
                foreach (Collider m in this.cargoMine)
                {
                    if (m != null && a != m)
                    {
                        Physics.IgnoreCollision(a, m, true);
                    }
                }
            }
            // RBActive is cleared here and again on every pose with entityToo.
            v.RBActive = false;
            this.cargo.Add(t);
            cargoAll.Add(t);
            if (!cargoHooked)
            {
                cargoHooked = true;
                Camera.onPreCull += CargoPreCull;
            }
            Log.Out("[PellavioAir] cargo: " + EntityClass.list[v.entityClass].entityClassName + " " + v.entityId + " tied down in " + this.entityId + " at " + t.lp.ToString("F2") + " (" + t.vc.Length + " of its colliders against " + this.cargoMine.Length + ")");
        }

        /// <summary>
        /// Places a tied vehicle at its stored local pose on the hull model. With entityToo, the
        /// entity's position and rotation are set as well; the entity position has Origin.position
        /// added, the model transform does not. The camera pass sets only the model.
        /// </summary>
        private void CargoPose(Tied t, bool entityToo)
        {
            Transform mine = this.ModelTransform;
            EntityVehicle v = t.v;
            Vector3 pos = mine.TransformPoint(t.lp);
            Quaternion rot = mine.rotation * t.lr;
            if (entityToo)
            {
                v.RBActive = false;
                v.SetPosition(pos + Origin.position, false);
                v.qrotation = rot;
                v.rotation = rot.eulerAngles;
            }
            v.ModelTransform.SetPositionAndRotation(pos, rot);
        }

        private static void CargoPreCull(Camera cam)  // posed again right before culling, so the model never lags the hull
        {
            for (int i = 0; i < cargoAll.Count; i++)
            {
                Tied t = cargoAll[i];
                // Entries whose vehicle or aircraft is gone are skipped here, not removed; removal
                // happens only in CargoDrop.
                if (t.v == null || t.on == null || t.v.ModelTransform == null || t.on.ModelTransform == null)
                {
                    continue;
                }
                t.on.CargoPose(t, false);
            }
        }

        /// <summary>
        /// Unties entry i: removes it from both lists and turns collisions back on between the
        /// vehicle's and the aircraft's colliders. With wake, the vehicle goes back to physics at
        /// its current pose, moving as the hull moves at that point, so it leaves a flying aircraft
        /// at the same speed. Without wake, it is left where it is.
        /// </summary>
        private void CargoDrop(int i, bool wake, string why)
        {
            Tied t = this.cargo[i];
            this.cargo.RemoveAt(i);
            cargoAll.Remove(t);
            EntityVehicle v = t.v;
            if (t.vc != null && this.cargoMine != null)
            {
                foreach (Collider a in t.vc)
                {
                    if (a == null) continue;
                    foreach (Collider m in this.cargoMine)
                    {
                        if (m != null && a != m)
                        {
                            Physics.IgnoreCollision(a, m, false);
                        }
                    }
                }
            }
            if (v != null && wake && !v.IsDead() && v.vehicleRB != null)
            {
                this.CargoPose(t, true);
                v.RBActive = true;
                v.vehicleRB.isKinematic = false;
                v.vehicleRB.position = v.ModelTransform.position;
                v.vehicleRB.rotation = v.ModelTransform.rotation;
                // GetPointVelocity includes the hull's rotation, so a vehicle far from the centre
                // of mass of a turning aircraft also gets the extra tangential speed.
                v.vehicleRB.velocity = this.vehicleRB.GetPointVelocity(v.ModelTransform.position);
                v.vehicleRB.angularVelocity = this.vehicleRB.angularVelocity;
                v.vehicleRB.WakeUp();
            }
            Log.Out("[PellavioAir] cargo: " + (v != null ? EntityClass.list[v.entityClass].entityClassName + " " + v.entityId : "a vehicle") + " let go in " + this.entityId + " (" + why + ")");
        }

        // an unattended aircraft at rest on its wheels is parked (kinematic) after three calm seconds,
        // and let go again once nothing is under it any more
        private void ParkTick()
        {
            // Remote copies and drones are never parked here.
            if (this.isEntityRemote || this.vehicleRB == null || this is EntityMzDrone)
            {
                return;
            }
            // Registered on its first tick so that ParkedSkip can find it by rigidbody.
            if (!parkAll.Contains(this))
            {
                parkAll.Add(this);
            }
            if (this.hasDriver)
            {
                this.parkT = 0f;
                return;
            }
            if (!this.RBActive)
            {
                if (Time.time < this.parkLook)
                {
                    return;
                }
                this.parkLook = Time.time + 2f;
                // Every 2 s while parked, a 5 m ray cast down from 1.5 m above the rigidbody looks
                // for any collider that is not part of this aircraft. If it finds none, physics is
                // switched back on so the aircraft can fall.
                Vector3 c = this.vehicleRB.position + Vector3.up * 1.5f;
                bool door = false;
                foreach (RaycastHit h in Physics.RaycastAll(c, Vector3.down, 5f, ~0, QueryTriggerInteraction.Ignore))
                {
                    Collider col = h.collider;
                    if (col != null && col.attachedRigidbody != this.vehicleRB)
                    {
                        door = true;
                        break;
                    }
                }
                if (!door)
                {
                    this.RBActive = true;
                    this.vehicleRB.isKinematic = false;
                    this.vehicleRB.WakeUp();
                    Log.Out("[PellavioAir] parked " + this.entityId + ": nothing under it any more, it is let go");
                }
                return;
            }
            // Calm means wheels touching, speed under 0.3 m/s and rotation under 0.2 rad/s; three
            // seconds of this in a row parks the aircraft.
            if (this.GetWheelsOnGround() > 0 && this.vehicleRB.velocity.sqrMagnitude < 0.09f && this.vehicleRB.angularVelocity.sqrMagnitude < 0.04f)
            {
                this.parkT += Time.deltaTime;
                if (this.parkT >= 3f)
                {
                    this.parkT = 0f;
                    this.RBActive = false;
                    // The first support check after parking waits two seconds.
                    this.parkLook = Time.time + 2f;
                    return;
                }
            }
            else
            {
                this.parkT = 0f;
            }
        }

        // a parked aircraft does not collide with vehicles on layers 20/21
        public static bool ParkedSkip(EntityVehicle who, Collision col)
        {
            Collider c = col.collider;
            if (c == null)
            {
                return false;
            }
            int layer = c.gameObject.layer;
            // Called for this aircraft: collisions with layers 20 and 21 are skipped only while it
            // is parked.
            if (who is EntityMzPlane mz)
            {
                return mz.Parked && (layer == 21 || layer == 20);
            }
            // Called for any other vehicle: only a hit on a layer 21 rigidbody is checked. It is
            // skipped when that rigidbody belongs to a registered aircraft that is parked, and
            // destroyed aircraft are pruned along the way.
            Rigidbody vrb = col.rigidbody;
            if (vrb == null || layer != 21)
            {
                return false;
            }
            for (int i = parkAll.Count - 1; i >= 0; i--)
            {
                EntityMzPlane p = parkAll[i];
                if (p == null)
                {
                    parkAll.RemoveAt(i);
                    continue;
                }
                if (p.vehicleRB == vrb)
                {
                    return p.Parked;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops from last to first, so each removal leaves the remaining indices valid.
        /// </summary>
        private void CargoDropAll(string why, bool wake)
            {
                for (int i = this.cargo.Count - 1; i >= 0; i--)
                {
                    this.CargoDrop(i, wake, why);
                }
            }

        public override void OnEntityUnload()
        {
            // Cargo is released without waking, and any exception is swallowed so that the base
            // unload always runs.
            try { this.CargoDropAll("the aircraft unloads", false); } catch { }
            base.OnEntityUnload();
        }

        private readonly List<GearPart> gearParts = new List<GearPart>();
        /// <summary>
        /// Gear position last applied; -1 makes the first call pose every part.
        /// </summary>
        private float gearShown = -1f;
        /// <summary>
        /// Poses each gear part for gear position t. Each part maps t through its own from..to
        /// window, eases it with smoothstep, and rotates from rest by up to deg. Example: with
        /// window 0..0.5 and deg 90, t 0.25 gives x 0.5, which stays 0.5 after easing, so the part
        /// sits at 45 degrees.
        /// </summary>
        private void GearParts(float t)
        {
            if (this.gearParts.Count == 0 || GameManager.IsDedicatedServer)
            {
                return;
            }
            if (!this.partsFound)
            {
                this.PartsFind();
            }
            if (t == this.gearShown)
            {
                return;
            }
            this.gearShown = t;
            foreach (GearPart g in this.gearParts)
            {
                if (g.t == null)
                {
                    continue;
                }
                float x = Mathf.Clamp01((t - g.from) / Mathf.Max(0.01f, g.to - g.from));
                // a bay door opens while the leg moves and shuts again at either end of the travel
                if (g.bay)
                {
                    // Example: over a 0..1 window at t 0.1, x is 0.1 and the door is min(0.1, 0.9)
                    // / 0.2 = 0.5 open. It is fully open from 0.2 to 0.8.
                    x = Mathf.Clamp01(Mathf.Min(x, 1f - x) / 0.2f);
                }
                // smoothstep
                x = x * x * (3f - 2f * x);
                g.t.localRotation = g.rest * Quaternion.AngleAxis(g.deg * x, g.axis);
                // only when the spec asks: retracted legs are hidden
                if (this.gearHideUp && !g.bay && !g.name.StartsWith("Door", StringComparison.OrdinalIgnoreCase))
                {
                    // Shown until the gear is 98.5% up. Renderers are collected once and toggled
                    // only when the state changes.
                    bool shown = t < 0.985f;
                    if (shown != g.shown)
                    {
                        g.shown = shown;
                        if (g.rs == null)
                        {
                            g.rs = g.t.GetComponentsInChildren<Renderer>(true);
                        }
                        foreach (Renderer r in g.rs)
                        {
                            if (r != null) r.enabled = shown;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One named gear part. With bay set, the part opens and shuts again within its window
        /// instead of moving once.
        /// </summary>
        private class GearPart
        {
            public string name;
            public Transform t;
            public Vector3 axis;
            public float deg;
            public float from;
            public Quaternion rest;
            public bool bay;
            public Renderer[] rs;
            public float to = 1f;   // travel window: 0 down .. 1 up
            public bool shown = true;
        }

        /// <summary>
        /// Reads an axis letter with an optional leading minus: x gives right, z gives forward,
        /// anything else gives up. Example: "-x" gives (-1, 0, 0).
        /// </summary>
        private static Vector3 AxisOf(string s)
        {
            s = s.Trim().ToLowerInvariant();
            bool neg = s.StartsWith("-");
            if (neg)
            {
                s = s.Substring(1);
            }
            Vector3 a = s == "x" ? Vector3.right : s == "z" ? Vector3.forward : Vector3.up;
            return neg ? -a : a;
        }

        /// <summary>
        /// Parses a Unity KeyCode name, ignoring case. An unknown name is logged and gives
        /// KeyCode.None with false, so the caller skips that entry.
        /// </summary>
        private static bool Key(string s, out KeyCode k)
        {
            try
            {
                k = (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true);
                return true;
            }
            catch
            {
                k = KeyCode.None;
                Log.Warning("[PellavioAir] unknown key '" + s + "'");
                return false;
            }
        }

        /// <summary>
        /// Parses the part specs into Spin, GearPart, Door and Surf records. Entries are separated
        /// by ';' and fields by ':', and entries with too few fields are skipped silently.
        /// Transforms are bound later by PartsFind.
        /// </summary>
        private void PartsRead(DynamicProperties p)
        {
            string spin = "";
            p.ParseString("airSpin", ref spin);
            p.ParseFloat("airRotorSpool", ref this.rotorSpool);
            // airSpin entries are name:axis:rpm, with an optional fourth field 'throttle'.
            foreach (string one in spin.Split(';'))
            {
                string[] f = one.Trim().Split(':');
                if (f.Length < 3)
                {
                    continue;
                }
                this.spins.Add(new Spin { name = f[0].Trim(), axis = AxisOf(f[1]), rpm = StringParsers.ParseFloat(f[2].Trim()), byThrottle = f.Length > 3 && f[3].Trim() == "throttle" });
            }

            string hide = "";
            p.ParseString("airGearHide", ref hide);
            // Only the word true, in any case, hides retracted legs.
            this.gearHideUp = hide.Trim().ToLower() == "true";

            // name:axis:degrees[:from:to[:open]]
            string gear = "";
            p.ParseString("airGear", ref gear);
            foreach (string one in gear.Split(';'))
            {
                string[] f = one.Trim().Split(':');
                if (f.Length < 3)
                {
                    continue;
                }
                GearPart g = new GearPart { name = f[0].Trim(), axis = AxisOf(f[1]), deg = StringParsers.ParseFloat(f[2].Trim()) };
                // from and to are read only when both are present; otherwise the part moves over
                // the whole travel.
                if (f.Length > 4)
                {
                    g.from = StringParsers.ParseFloat(f[3].Trim());
                    g.to = StringParsers.ParseFloat(f[4].Trim());
                }
                g.bay = f.Length > 5 && f[5].Trim().ToLowerInvariant() == "open";
                this.gearParts.Add(g);
            }

            // key:name:axis:degrees:seconds[:from:to]
            string hinged = "";
            p.ParseString("airDoors", ref hinged);
            foreach (string one in hinged.Split(';'))
            {
                string[] f = one.Trim().Split(':');
                KeyCode key;
                if (f.Length < 5 || !Key(f[0], out key))
                {
                    continue;
                }
                // secs has a floor of 0.1 s. A window's end is kept within 1 and at least 0.01
                // past its start, so the division in PartsTick never reaches zero.
                Door d = new Door { key = key, name = f[1].Trim(), axis = AxisOf(f[2]), deg = StringParsers.ParseFloat(f[3].Trim()), secs = Mathf.Max(0.1f, StringParsers.ParseFloat(f[4].Trim())) };
                if (f.Length > 6)
                {
                    d.from = Mathf.Clamp01(StringParsers.ParseFloat(f[5].Trim()));
                    d.to = Mathf.Clamp(StringParsers.ParseFloat(f[6].Trim()), d.from + 0.01f, 1f);
                }
                this.doors.Add(d);
            }

            // key:name:offset:seconds[:from:to]
            string sliding = "";
            p.ParseString("airSlide", ref sliding);
            foreach (string one in sliding.Split(';'))
            {
                string[] f = one.Trim().Split(':');
                KeyCode key;
                if (f.Length < 4 || !Key(f[0], out key))
                {
                    continue;
                }
                Door d = new Door { key = key, name = f[1].Trim(), isSlide = true, slide = StringParsers.ParseVector3(f[2].Trim()), secs = Mathf.Max(0.1f, StringParsers.ParseFloat(f[3].Trim())) };
                if (f.Length > 5)
                {
                    d.from = Mathf.Clamp01(StringParsers.ParseFloat(f[4].Trim()));
                    d.to = Mathf.Clamp(StringParsers.ParseFloat(f[5].Trim()), d.from + 0.01f, 1f);
                }
                this.doors.Add(d);
            }

            // name:axis:degrees:pitch|roll|yaw
            string surfaces = "";
            p.ParseString("airSurfaces", ref surfaces);
            foreach (string one in surfaces.Split(';'))
            {
                string[] f = one.Trim().Split(':');
                if (f.Length < 4)
                {
                    continue;
                }
                string input = f[3].Trim().ToLowerInvariant();
                // Any word other than pitch or roll selects yaw.
                this.surfs.Add(new Surf { name = f[0].Trim(), axis = AxisOf(f[1]), deg = StringParsers.ParseFloat(f[2].Trim()), input = input == "pitch" ? 0 : input == "roll" ? 1 : 2 });
            }
        }

        /// <summary>
        /// Binds every record to a transform found by name under the model, captures rest poses,
        /// and counts misses for the log. Records left without a transform stay in their lists and
        /// are skipped wherever they are used.
        /// </summary>
        private void PartsFind()
        {
            this.partsFound = true;
            Transform root = this.ModelTransform != null ? this.ModelTransform : this.transform;
            int missed = 0;
            foreach (Spin sp in this.spins)
            {
                sp.t = MzAirPlanes.FindDeep(root, sp.name);
                if (sp.t == null)
                {
                    missed++;
                    Log.Warning("[PellavioAir] spinning part '" + sp.name + "' not found on " + this.entityId);
                }
            }
            foreach (Door d in this.doors)
            {
                d.t = MzAirPlanes.FindDeep(root, d.name);
                if (d.t == null)
                {
                    missed++;
                    Log.Warning("[PellavioAir] door part '" + d.name + "' not found on " + this.entityId);
                    continue;
                }
                d.rest = d.t.localRotation;
                d.restPos = d.t.localPosition;
                // the matching Col_ collider moves with its door
                d.col = this.PhysicsTransform != null ? MzAirPlanes.FindDeep(this.PhysicsTransform, "Col_" + d.name) : null;
                if (d.col != null)
                {
                    d.colRest = d.col.localRotation;
                    d.colRestPos = d.col.localPosition;
                }
            }
            foreach (Surf s in this.surfs)
            {
                s.t = MzAirPlanes.FindDeep(root, s.name);
                if (s.t == null)
                {
                    missed++;
                    Log.Warning("[PellavioAir] control surface '" + s.name + "' not found on " + this.entityId);
                    continue;
                }
                s.rest = s.t.localRotation;
            }
            foreach (GearPart g in this.gearParts)
            {
                g.t = MzAirPlanes.FindDeep(root, g.name);
                if (g.t == null)
                {
                    missed++;
                    Log.Warning("[PellavioAir] gear part '" + g.name + "' not found on " + this.entityId);
                    continue;
                }
                g.rest = g.t.localRotation;
            }
            if (this.gearParts.Count > 0)
            {
                Log.Out("[PellavioAir] landing gear on " + this.entityId + ": " + this.gearParts.Count + " moving parts");
            }
            if (this.spins.Count + this.doors.Count + this.surfs.Count > 0)
            {
                Log.Out("[PellavioAir] moving parts on " + this.entityId + ": " + this.spins.Count + " spinning, " + this.doors.Count + " doors, " + this.surfs.Count + " control surfaces, " + missed + " not found");
            }
        }

        /// <summary>
        /// Client-side animation of spinning parts, doors and control surfaces. Door toggles come
        /// from the local pilot's keys, and door travel and surface deflection ease toward their
        /// targets each frame.
        /// </summary>
        private void PartsTick()
        {
            if (GameManager.IsDedicatedServer)
            {
                return;
            }
            if (!this.partsFound)
            {
                this.PartsFind();
            }
            float dt = Time.deltaTime;
            bool on = this.IsEngineRunning;
            // a turbine winds up and winds down, it does not snap
            this.rotorSpeed = Mathf.MoveTowards(this.rotorSpeed, on ? 1f : 0f, dt / Mathf.Max(0.5f, this.rotorSpool));
            foreach (Spin s in this.spins)
            {
                if (s.t == null)
                {
                    continue;
                }
                // Example: at full factor, rpm 600 turns 600 × 6 = 3600 degrees a second, which is
                // 72 degrees in a 0.02 s frame.
                float k = (s.byThrottle ? Mathf.Lerp(0.25f, 1f, this.throttle) : 1f) * this.rotorSpeed;
                if (k > 0.001f)
                {
                    s.t.Rotate(s.axis, s.rpm * 360f / 60f * k * dt, Space.Self);
                }
            }
            // open and shut, pilot only, and never while a menu has the keyboard
            if (this.hasDriver && !this.isEntityRemote && this.GetAttachedPlayerLocal() != null && !UiBusy())
            {
                foreach (Door d in this.doors)
                {
                    // Period and comma are also bound to the Cargo and Crew actions; other keys
                    // are read without an action.
                    if (d.key != KeyCode.None && MzIn.KeyDown(d.key, d.key == KeyCode.Period ? MzKeys.Cargo : d.key == KeyCode.Comma ? MzKeys.Crew : null))
                    {
                        bool cur;
                        this.doorOpen.TryGetValue(d.key, out cur);
                        this.doorOpen[d.key] = !cur;
                        break;  // one toggle per frame
                    }
                }
            }
            foreach (Door d in this.doors)
            {
                if (d.t == null)
                {
                    continue;
                }
                bool want;
                this.doorOpen.TryGetValue(d.key, out want);
                float target = want ? 1f : 0f;
                // A door already at its target is left untouched, so the loop does no work while
                // nothing moves.
                if (d.f != target)
                {
                    d.f = Mathf.MoveTowards(d.f, target, dt / d.secs);
                    // u is the share of this part's window covered so far.
                    float u = Mathf.Clamp01((d.f - d.from) / Mathf.Max(0.01f, d.to - d.from));
                    float s = u * u * (3f - 2f * u);  // eased like the gear
                    if (d.isSlide)
                    {
                        d.t.localPosition = d.restPos + d.slide * s;
                    }
                    else
                    {
                        d.t.localRotation = d.rest * Quaternion.AngleAxis(d.deg * s, d.axis);
                    }
                    if (d.col != null)
                    {
                        if (d.isSlide)
                        {
                            d.col.localPosition = d.colRestPos + d.slide * s;
                        }
                        else
                        {
                            d.col.localRotation = d.colRest * Quaternion.AngleAxis(d.deg * s, d.axis);
                        }
                    }
                }
            }
            foreach (Surf s in this.surfs)
            {
                if (s.t == null)
                {
                    continue;
                }
                // Without a driver every surface eases back to neutral. At 4 per second, a full
                // sweep from -1 to 1 takes 0.5 s.
                float cmd = this.hasDriver ? (s.input == 0 ? this.inPitch : s.input == 1 ? this.inRoll : this.inYaw) : 0f;
                s.now = Mathf.MoveTowards(s.now, cmd, dt * 4f);
                s.t.localRotation = s.rest * Quaternion.AngleAxis(s.deg * s.now, s.axis);
            }
        }

        /// <summary>
        /// Whether the doors on key k are wanted open, not whether they have finished moving.
        /// </summary>
        public bool DoorOpen(KeyCode k)
        {
            return this.doorOpen.TryGetValue(k, out bool v) && v;
        }

        /// <summary>
        /// Reads one float under two prefixes. The second key wins when both are set, and a missing
        /// key leaves the default.
        /// </summary>
        private static void PF(DynamicProperties p, string k, ref float v)
        {
            p.ParseFloat("air" + k, ref v);
            p.ParseFloat("f117" + k, ref v);
        }

        /// <summary>
        /// Airborne, not kinematic, and faster than 20 m/s (400 squared).
        /// </summary>
        public bool FlyingFast => this.vehicleRB != null && !this.vehicleRB.isKinematic && this.GetWheelsOnGround() == 0 && this.vehicleRB.velocity.sqrMagnitude > 400f;

        public float SpeedNow => this.vehicleRB != null ? this.vehicleRB.velocity.magnitude : 0f;

        public bool OnGround => this.GetWheelsOnGround() > 0;

        /// <summary>
        /// After the base setup, reads the flight model, gunner sight, sound, weapons, stations,
        /// HUD plate and moving parts from the vehicle properties. Any property left out keeps its
        /// field default.
        /// </summary>
        public override void Init(int _entityClass, EntityInstanceAssets _assets, EModelInstanceAssets _eModelAssets)
        {
            base.Init(_entityClass, _assets, _eModelAssets);
            DynamicProperties p = this.vehicle != null ? this.vehicle.Properties : null;
            if (p != null)
            {
                PF(p, "TopSpeed", ref this.topSpeed);
                PF(p, "StallSpeed", ref this.stallSpeed);
                PF(p, "ThrustAccel", ref this.thrustAccel);
                PF(p, "MaxG", ref this.maxG);
                PF(p, "PitchRate", ref this.pitchRate);
                PF(p, "RollRate", ref this.rollRate);
                PF(p, "YawRate", ref this.yawRate);
                PF(p, "SpoolUp", ref this.spoolUp);
                PF(p, "SpoolDown", ref this.spoolDown);
                PF(p, "IdleThrottle", ref this.idleThrottle);
                PF(p, "AirBrake", ref this.airBrake);
                PF(p, "WheelBrake", ref this.wheelBrake);
                PF(p, "GearUp", ref this.gearUpAlt);
                PF(p, "GearDown", ref this.gearDownAlt);
                PF(p, "GearSeconds", ref this.gearSeconds);
                p.ParseFloat("airComZ", ref this.comZ);

                CultureInfo inv = CultureInfo.InvariantCulture;
                char[] seps = new char[] { ' ', ',' };

                string sight = "";
                p.ParseString("airGunnerSight", ref sight);
                string[] sv = sight.Split(seps, StringSplitOptions.RemoveEmptyEntries);
                // Three numbers separated by spaces or commas, parsed with the invariant culture;
                // anything else leaves the sight unset.
                if (sv.Length == 3 && float.TryParse(sv[0], NumberStyles.Float, inv, out float sx) && float.TryParse(sv[1], NumberStyles.Float, inv, out float sy) && float.TryParse(sv[2], NumberStyles.Float, inv, out float sz))
                {
                    this.gunnerSight = new Vector3(sx, sy, sz);
                    this.gunnerSightSet = true;
                }
                p.ParseFloat("airGunnerAxis", ref this.gunnerAxis);
                p.ParseFloat("airGunnerCone", ref this.gunnerCone);
                string seat = "";
                p.ParseString("airGunnerSeat", ref seat);
                if (seat.Length > 0 && int.TryParse(seat.Trim(), out int seatNo))
                {
                    this.gunnerSeat = seatNo;
                }
                p.ParseBool("airRetractGear", ref this.retractGear);
                p.ParseBool("airStealth", ref this.stealthOn);
                p.ParseBool("airEject", ref this.ejectOn);
                p.ParseString("airSoundMod", ref this.sndMod);
                p.ParseString("airSoundBundle", ref this.sndBundle);
                p.ParseString("airSoundPrefix", ref this.sndPrefix);
                p.ParseString("airBay", ref this.bay);
                p.ParseString("airLights", ref this.lightSpec);

                string color = "";
                p.ParseString("airPodColor", ref color);
                string[] cv = color.Split(seps, StringSplitOptions.RemoveEmptyEntries);
                if (cv.Length == 3 && float.TryParse(cv[0], NumberStyles.Float, inv, out float cr) && float.TryParse(cv[1], NumberStyles.Float, inv, out float cg) && float.TryParse(cv[2], NumberStyles.Float, inv, out float cb))
                {
                    this.podColor = new Color(cr, cg, cb);
                    this.hasPodColor = true;
                }

                string weapons = "";
                string stationSpec = "";
                p.ParseString("airWeapons", ref weapons);
                p.ParseString("airStations", ref stationSpec);
                string onModel = "";
                p.ParseString("airStoresOnModel", ref onModel);
                this.storesOnModel = onModel.Trim().ToLower() == "true";

                // Unknown or unreadable ids are logged and left out.
                if (weapons.Length > 0)
                {
                    List<int> types = new List<int>();
                    foreach (string w in weapons.Split(','))
                    {
                        if (int.TryParse(w.Trim(), out int type) && MzAirWeapons.Has(type))
                        {
                            types.Add(type);
                        }
                        else
                        {
                            Log.Warning("[PellavioAir] airWeapons: unknown weapon '" + w + "'");
                        }
                    }
                    this.weaponTypes = types.ToArray();
                }

                // x y z [tilt [roll]] [c|u|o] [: allowed weapon types]
                if (stationSpec.Length > 0)
                {
                    List<Vector3> pos = new List<Vector3>();
                    List<int[]> allow = new List<int[]>();
                    List<float> tilt = new List<float>();
                    List<bool> axis = new List<bool>();
                    List<float> roll = new List<float>();
                    List<char> mode = new List<char>();
                    foreach (string raw in stationSpec.Split(';'))
                    {
                        string one = raw.Trim();
                        if (one.Length == 0)
                        {
                            continue;
                        }
                        int colon = one.IndexOf(':');
                        // Tokens before the first colon: three coordinates, then optional tilt and
                        // roll.
                        List<string> parts = new List<string>((colon < 0 ? one : one.Substring(0, colon)).Split(seps, StringSplitOptions.RemoveEmptyEntries));
                        char m = ' ';
                        // A trailing c, u or o counts as the mode only when more than three tokens
                        // are present, so it can never take a coordinate's place.
                        if (parts.Count > 3)
                        {
                            string last = parts[parts.Count - 1];
                            if (last == "c" || last == "u" || last == "o")
                            {
                                m = last[0];
                                parts.RemoveAt(parts.Count - 1);
                            }
                        }
                        bool centred = m == 'c';
                        string[] n = parts.ToArray();
                        // Example: "1.2 -0.5 3 10 c : 4,5" gives position (1.2, -0.5, 3), tilt 10,
                        // roll 0, mode c (centred) and allowed types 4 and 5.
                        float x = 0f, y = 0f, z = 0f, t = 0f, r = 0f;
                        bool ok = n.Length >= 3 && n.Length <= 5
                            && (n.Length < 4 || float.TryParse(n[3], NumberStyles.Float, inv, out t))
                            && (n.Length < 5 || float.TryParse(n[4], NumberStyles.Float, inv, out r))
                            && float.TryParse(n[0], NumberStyles.Float, inv, out x)
                            && float.TryParse(n[1], NumberStyles.Float, inv, out y)
                            && float.TryParse(n[2], NumberStyles.Float, inv, out z);
                        // An unreadable entry is logged but still takes a slot with whatever
                        // values were read, so every array keeps one entry per spec item.
                        if (!ok)
                        {
                            Log.Warning("[PellavioAir] airStations: cannot read '" + one + "'");
                        }
                        pos.Add(new Vector3(x, y, z));
                        tilt.Add(t);
                        axis.Add(centred);
                        roll.Add(r);
                        mode.Add(m);
                        if (colon < 0)
                        {
                            allow.Add(null);
                        }
                        else
                        {
                            List<int> ids = new List<int>();
                            // Ids that are not numbers are dropped quietly; a colon followed by no
                            // valid id leaves an empty array, not null.
                            foreach (string id in one.Substring(colon + 1).Split(','))
                            {
                                if (int.TryParse(id.Trim(), out int type))
                                {
                                    ids.Add(type);
                                }
                            }
                            allow.Add(ids.ToArray());
                        }
                    }
                    this.stations = pos.ToArray();
                    this.stationTilt = tilt.ToArray();
                    this.stationAllow = allow.ToArray();
                    this.stationAxis = axis.ToArray();
                    this.stationRoll = roll.ToArray();
                    this.stationMode = mode.ToArray();
                }

                string hud = "";
                p.ParseString("airHud", ref hud);
                if (hud.Length > 0)
                {
                    // Exactly four comma-separated corners are needed.
                    string[] corners = hud.Split(',');
                    if (corners.Length == 4)
                    {
                        this.hudPlate = new Vector3[4];
                        for (int i = 0; i < 4; i++)
                        {
                            this.hudPlate[i] = StringParsers.ParseVector3(corners[i].Trim());
                        }
                    }
                    else
                    {
                        Log.Warning("[PellavioAir] airHud needs four points on " + EntityClass.list[this.entityClass].entityClassName);
                    }
                }

                this.PartsRead(p);
            }
            // Example: gear up 30 with gear down 35 makes gear down 29, so there is always a band
            // between the two heights.
            if (this.gearDownAlt >= this.gearUpAlt)
            {
                this.gearDownAlt = this.gearUpAlt - 1f;
            }
            if (this.PhysicsTransform != null)
            {
                this.own.AddRange(this.PhysicsTransform.GetComponentsInChildren<Collider>(true));
            }
            Log.Out(string.Format("[PellavioAir] flight model on {0}: top {1} m/s, stall {2} m/s, thrust {3} m/s2, max {4} g, rates {5}/{6}/{7} deg/s, gear up {8} m down {9} m", this.entityId, this.topSpeed, this.stallSpeed, this.thrustAccel, this.maxG, this.pitchRate, this.rollRate, this.yawRate, this.gearUpAlt, this.gearDownAlt));
        }

        /// <summary>
        /// The result comes from MzIn.Busy, given true when there is no UI or window manager, when
        /// text input is active, or when a modal window is open.
        /// </summary>
        protected static bool UiBusy()
        {
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            return MzIn.Busy(ui == null || ui.windowManager == null || ui.windowManager.IsInputActive() || ui.windowManager.IsModalWindowOpen());
        }

        /// <summary>
        /// Gives +1 or -1, or 0 when both keys or neither are held.
        /// </summary>
        protected static float Axis(KeyCode plus, KeyCode minus)
        {
            return (MzIn.Key(plus) ? 1f : 0f) - (MzIn.Key(minus) ? 1f : 0f);
        }

        protected static float Axis(KeyCode plus, InControl.PlayerAction pa, KeyCode minus, InControl.PlayerAction ma)
        {
            return (MzIn.Key(plus, pa) ? 1f : 0f) - (MzIn.Key(minus, ma) ? 1f : 0f);
        }

        public override void PhysicsInputMove()
        {
            this.PlanePhysics();
        }

        /// <summary>
        /// One fixed step of the flight model, run only on the owning client. It turns input into
        /// lever and throttle, applies thrust, then lift and drag from the body-frame velocity. A
        /// rate controller then pushes the angular velocity toward wanted body rates. Every force
        /// uses ForceMode.Acceleration, so mass never changes the handling.
        /// </summary>
        protected void PlanePhysics()
        {
            Rigidbody rb = this.vehicleRB;
            if (this.isEntityRemote || rb == null)
            {
                return;
            }
            // Runs before the velocity is read, so speed lost to a gear switch is put back first.
            this.WheelFix(rb);
            float dt = Time.fixedDeltaTime;
            Transform t = this.PhysicsTransform;
            Vector3 v = rb.velocity;
            float speed = v.magnitude;
            // Velocity in body axes: x toward the right wing, y toward the roof, z toward the
            // nose.
            Vector3 vb = Quaternion.Inverse(rb.rotation) * v;
            bool onGround = this.GetWheelsOnGround() > 0;
            this.velocityMax = 1000f;
            // drag is handled by the flight model below
            if (rb.drag != 0f)
            {
                rb.drag = 0f;
            }
            this.PlaceCom(rb);

            // The pilot's keys count only with a driver, a movement input, and no menu holding the
            // keyboard.
            bool pilot = this.hasDriver && this.movementInput != null && !UiBusy();
            float aLever = 0f, aPitch = 0f, aRoll = 0f, aYaw = 0f;
            bool aBrake = false;
            // Auto is asked only when nobody is aboard; its lever and axes then replace the keys.
            bool outside = !this.hasDriver && this.Auto(out aLever, out aPitch, out aRoll, out aYaw, out aBrake);

            bool hFwd = pilot && MzIn.Key(KeyCode.W, MzKeys.GameFwd);
            bool hBack = pilot && MzIn.Key(KeyCode.S, MzKeys.GameBack);
            if (outside)
            {
                this.lever = Mathf.Clamp01(aLever);
            }
            else if (!this.hasDriver)
            {
                this.lever = 0f;  // idle when nobody is aboard
            }
            else
            {
                // W and S move the lever at 0.5 per second, and it stays put when they are
                // released.
                this.lever = Mathf.Clamp01(this.lever + ((hFwd ? 1f : 0f) - (hBack ? 1f : 0f)) * LeverRate * dt);
            }
            float target = 0f;
            if ((this.hasDriver || outside) && this.IsEngineRunning)
            {
                // A running engine never drops below idleThrottle; a stopped one spools down to
                // zero.
                target = Mathf.Max(this.idleThrottle, this.lever);
            }
            this.throttle = Mathf.MoveTowards(this.throttle, target, (target > this.throttle ? this.spoolUp : this.spoolDown) * dt);
            // With the lever at zero, holding S is the brake.
            this.brakeHeld = outside ? aBrake : (hBack && this.lever <= 0.001f);
            // groundTurn still holds the previous step's value here and is cleared right after, so
            // steering keeps the aircraft unparked for the next step.
            this.parked = onGround && this.lever <= 0.001f && !this.groundTurn;
            this.groundTurn = false;
            if (this.vehicle != null)
            {
                this.vehicle.CurrentMotorTorquePercent = this.throttle;
                // Full power is reported only when the target reaches 1.
                this.vehicle.CurrentIsAccel = target >= 1f;
            }
            Vector3 fwd = t.forward;
            Vector3 right = t.right;

            // S held at idle on the ground backs the aircraft up slowly once it has stopped
            if (!outside && this.hasDriver && onGround && hBack && this.lever <= 0.001f)
            {
                Vector3 fwdH = Vector3.ProjectOnPlane(fwd, Vector3.up).normalized;
                float along = Vector3.Dot(rb.velocity, fwdH);
                if (along < 0.5f)  // not rolling forward
                {
                    this.brakeHeld = false;
                    this.parked = false;
                    if (along > -2.5f)  // back up at taxi speed, not faster
                    {
                        // Pushes at 1.5 m/s² backwards until the aircraft backs at 2.5 m/s.
                        rb.AddForce(-fwdH * 1.5f, ForceMode.Acceleration);
                    }
                }
            }

            if (this.throttle > 0.0f && !this.parked)
            {
                // Thrust along the nose, withheld while parked.
                rb.AddForce(fwd * this.thrustAccel * this.throttle, ForceMode.Acceleration);
            }
            // a nudge to break the wheels loose from standstill
            if (onGround && this.throttle > 0.5f && !this.brakeHeld && speed < 1f)
            {
                // Adds 0.02 m/s each step while the throttle is over half and the speed is under 1
                // m/s.
                rb.AddForce(Vector3.ProjectOnPlane(fwd, Vector3.up).normalized * 0.02f, ForceMode.VelocityChange);
            }

            // aerodynamics along the body axes (x out the right wing, y out the roof, z out the nose)
            float lift = 0f;
            if (speed > 0.5f)
            {
                Vector3 u = v / speed;
                // Lift needs more than 1 m/s of airflow onto the nose.
                if (vb.z > 1f)
                {
                    // angle of attack from the airflow over the body, plus the wing incidence
                    float aoa = Mathf.Atan2(-vb.y, vb.z) + Incidence;
                    // Past the stall, the factor falls in a straight line to 0.35 at twice the
                    // stall angle. Example: at 21° it is 1 − 0.5 × 0.65 = 0.675.
                    float a = Mathf.Abs(aoa);
                    // lift rises up to the stall angle and falls off past it
                    float stallFactor = a <= StallAoA ? a / StallAoA : Mathf.Max(0.35f, 1f - (a - StallAoA) / StallAoA * 0.65f);
                    // At stallSpeed and the stall angle, lift equals g. Example: with stallSpeed
                    // 36 at 95 m/s, body along the airflow, aoa is the 2° incidence, so lift is
                    // (95/36)² ≈ 6.96 × 2/14 ≈ 0.99 g and the aircraft holds level at top speed.
                    // maxG caps the result, and the sign follows the angle of attack.
                    lift = Mathf.Min(G / (this.stallSpeed * this.stallSpeed) * vb.z * vb.z * stallFactor, this.maxG * G) * Mathf.Sign(aoa);
                    Vector3 liftDir = Vector3.Cross(u, right).normalized;  // tilted into the turn by the bank
                    rb.AddForce(liftDir * lift, ForceMode.Acceleration);
                }
                float k = Mathf.Max(0f, this.thrustAccel - G * 0.06f) / (this.topSpeed * this.topSpeed);  // profile drag, calibrated on the top speed
                // k makes drag match full thrust at topSpeed with about 1 g of lift. Example: with
                // thrustAccel 11 and topSpeed 95, k = (11 − 0.59) / 9025 ≈ 0.00115. At 95 m/s,
                // profile drag is then 10.41 and induced drag 0.06 × 9.81 ≈ 0.59, about 11 in
                // total.
                float drag = k * speed * speed + InducedPerLift * Mathf.Abs(lift);
                if (this.brakeHeld)
                {
                    drag += this.airBrake;
                }
                // Capped at speed / fixedDeltaTime, so one step can at most stop the aircraft and
                // never send it backwards.
                rb.AddForce(-u * Mathf.Min(drag, speed / Time.fixedDeltaTime), ForceMode.Acceleration);
                // sideslip is damped
                rb.AddForce(-right * vb.x * 1.2f * Mathf.Clamp01(speed / this.stallSpeed), ForceMode.Acceleration);
            }

            // control authority grows with the airflow over the surfaces
            float q = Mathf.Clamp01(vb.z * Mathf.Abs(vb.z) / (this.stallSpeed * this.stallSpeed));

            // q above is (forward speed / stallSpeed)², capped at 1 and zero when moving
            // backwards. Example: at 18 m/s with stallSpeed 36, control rates are a quarter of
            // full.
            float pitch = 0f, roll = 0f, yaw = 0f;
            if (pilot)
            {
                // The arrow keys pitch and roll; the strafe axis of the movement input yaws.
                pitch = Mathf.Clamp(Axis(KeyCode.DownArrow, MzKeys.PitchUp, KeyCode.UpArrow, MzKeys.PitchDown), -1f, 1f);
                roll = Axis(KeyCode.RightArrow, MzKeys.RollRight, KeyCode.LeftArrow, MzKeys.RollLeft);
                yaw = Mathf.Clamp(MzIn.StrafeOf(this.movementInput), -1f, 1f);
            }
            if (outside)
            {
                pitch = Mathf.Clamp(aPitch, -1f, 1f);
                roll = Mathf.Clamp(aRoll, -1f, 1f);
                yaw = Mathf.Clamp(aYaw, -1f, 1f);
            }
            this.inPitch = pitch;
            this.inRoll = roll;
            this.inYaw = yaw;

            // on the wheels, yaw is the steering, fading out with speed
            if (onGround && !outside && this.hasDriver && Mathf.Abs(yaw) > 0.05f)
            {
                float sp = new Vector2(rb.velocity.x, rb.velocity.z).magnitude;
                // Example: full steering at a standstill, half at 6 m/s, none from 12 m/s on.
                float turn = Mathf.Clamp01(1f - sp / 12f);
                if (turn > 0f)
                {
                    this.parked = false;
                    this.brakeHeld = false;
                    this.groundTurn = true;
                    Vector3 av = rb.angularVelocity;
                    av.y = Mathf.Lerp(av.y, yaw * 0.785f * turn, 0.5f);  // about 45 degrees per second at full deflection
                    rb.angularVelocity = av;
                }
            }

            // Current angular velocity in body axes, compared with the wanted rates below.
            Vector3 av_ = Quaternion.Inverse(rb.rotation) * rb.angularVelocity;
            // Angles of the airflow below and beside the nose; zero when the forward airflow is 1
            // m/s or less.
            float angPitch = vb.z > 1f ? Mathf.Atan2(-vb.y, vb.z) : 0f;
            float angYaw = vb.z > 1f ? Mathf.Atan2(vb.x, vb.z) : 0f;

            // the angle of attack the nose settles at when slow in the air
            float stall = 0f;
            if (!onGround && vb.z > 1f)
            {
                // The trim angle of attack for lift of g × cos(flight-path angle): StallAoA × cos
                // γ × (stallSpeed / forward speed)², capped at StallAoA, minus the incidence
                // already built in. Example: level at twice the stall speed, it is 14 / 4 − 2 =
                // 1.5°.
                stall = Mathf.Min(Mathf.Sqrt(Mathf.Max(0f, 1f - v.y / Mathf.Max(speed, 0.1f) * (v.y / Mathf.Max(speed, 0.1f)))) * this.stallSpeed * this.stallSpeed / (vb.z * vb.z), 1f) * StallAoA - Incidence;
            }

            // Pitch and yaw rates from the input, plus terms that turn the nose toward the trim
            // angle and into the airflow; all of them scale with q.
            Vector3 want = new Vector3(
                -pitch * this.pitchRate * Deg * q + 1f * (angPitch - stall) * q,
                yaw * this.yawRate * Deg * q + 2f * angYaw * q,
                0f);
            if (onGround)
            {
                want.z = 0f;  // no banking on the ground
                if (pitch <= 0f || speed < 0.8f * this.stallSpeed)
                {
                    // On the wheels, pitch can only lower the nose, at a fifth of the rate, unless
                    // pitch input is above zero at 80% of stall speed or more. Example: stallSpeed
                    // 36 lets the nose lift from 28.8 m/s.
                    want.x = Mathf.Max(want.x, 0f) * 0.2f;
                }
            }
            else if (Mathf.Abs(roll) > 0.01f)
            {
                want.z = -roll * this.rollRate * Deg * q;
            }
            else
            {
                // wings come level on their own once the stick is centred
                want.z = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(right.y, -1f, 1f)) * 1f, -30f * Deg, 30f * Deg) * q;
            }

            // Gain on the rate error: each step's torque pushes the angular velocity toward want,
            // harder in the air than on the ground.
            float kd = onGround ? 2f : 4f;
            Vector3 grad = (want - av_) * kd;
            if (!onGround || speed > 1f)
            {
                // Scaled by q, with a 0.15 floor in the air so a slow aircraft can still be
                // steered; there is no torque on the ground below 1 m/s.
                rb.AddRelativeTorque(grad * Mathf.Max(q, onGround ? 0f : 0.15f), ForceMode.Acceleration);
            }
        }

        // Built-in automation for an aircraft without a driver: lever [0..1], pitch/roll/yaw [-1..1],
        // brake on the wheels. Off by default; subclasses override it.
        protected virtual bool Auto(out float lever, out float pitch, out float roll, out float yaw, out bool brake)
        {
            lever = 0f;
            pitch = 0f;
            roll = 0f;
            yaw = 0f;
            brake = false;
            return false;
        }

        // centre of mass placed once, from the spec or from the wheel positions
        protected void PlaceCom(Rigidbody rb)
        {
            if (this.comSet)
            {
                return;
            }
            // Marked before the attempt, so after an exception or with fewer than three wheels it
            // is not tried again and the centre of mass stays where it was.
            this.comSet = true;
            try
            {
                float z;
                if (!float.IsNaN(this.comZ))
                {
                    z = this.comZ;
                }
                else
                {
                    List<Vector3> pos = new List<Vector3>();
                    if (this.wheels != null)
                    {
                        foreach (EntityVehicle.Wheel w in this.wheels)
                        {
                            if (w != null && w.wheelC != null)
                            {
                                pos.Add(rb.transform.InverseTransformPoint(w.wheelC.transform.position));
                            }
                        }
                    }
                    if (pos.Count < 3)
                    {
                        return;
                    }

                    if (pos.Count == 3)
                    {
                        pos.Sort((a, b) => Mathf.Abs(b.x).CompareTo(Mathf.Abs(a.x)));  // the two outer wheels first
                        // With a nose wheel and two mains, 85% of the weight goes to the mains.
                        // Example: mains at z −1 and nose at z 5 give 0.425 × (−2) + 0.15 × 5 =
                        // −0.1.
                        z = 0.425f * (pos[0].z + pos[1].z) + 0.15f * pos[2].z;
                    }
                    else
                    {
                        z = 0f;  // any other count: the plain mean of the wheel centres
                        foreach (Vector3 p in pos)
                        {
                            z += p.z;
                        }
                        z /= pos.Count;
                    }
                }
                Vector3 c = rb.centerOfMass;
                // A child named Inertia, scaled above 1 on every axis, supplies the inertia tensor
                // and its rotation.
                Transform it = this.PhysicsTransform != null ? this.PhysicsTransform.Find("Inertia") : null;
                if (it != null && it.localScale.x > 1f && it.localScale.y > 1f && it.localScale.z > 1f)
                {
                    rb.inertiaTensorRotation = it.localRotation;
                    rb.inertiaTensor = it.localScale;
                }
                // x is centred and the height is kept; only z comes from above.
                rb.centerOfMass = new Vector3(0f, c.y, z);
                Log.Out("[PellavioAir] centre of mass of " + this.entityId + ": z " + z.ToString("F2") + " m (was " + c.z.ToString("F2") + ")");
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioAir] centre of mass: " + e.Message);
            }
        }

        public override void SetWheelsForces(float motorTorque, float motorTorqueBase, float brakeTorque, float _frictionPercent)
        {
            // Braking and parked both put wheelBrake on every wheel.
            bool brk = this.brakeHeld || this.parked;
            // thrust drives the aircraft, not the wheels: they only brake
            base.SetWheelsForces(0f, Mathf.Max(1f, motorTorqueBase), brk ? this.wheelBrake : 0f, _frictionPercent);
            // a token motor torque keeps free-rolling wheels from sticking
            if (!brk && this.wheels != null)
            {
                foreach (EntityVehicle.Wheel w in this.wheels)
                {
                    if (w != null && w.wheelC != null)
                    {
                        w.wheelC.motorTorque = 1f;
                    }
                }
            }
        }

        /// <summary>
        /// Only the first wheel steers. It blends the normal steer angle, reduced with speed to no
        /// less than 15%, toward yaw × 75°, more so as speed falls below 12 m/s and yaw input
        /// grows. Example: at 6 m/s with yaw 0.5, the blend is 0.5 × min(1, 2) = 0.5, halfway
        /// between 0.8 × wheelDir and 37.5°.
        /// </summary>
        public override void UpdateWheelsSteering()
        {
            if (this.wheels.Length == 0)
            {
                return;
            }
            Rigidbody rb = this.vehicleRB;
            float spd = rb != null ? rb.velocity.magnitude : 0f;
            // steering authority eases off with speed; at taxi speed yaw input turns the nose wheel hard
            float authority = Mathf.Clamp(1f - spd / 30f, 0.15f, 1f);
            float fade = Mathf.Clamp01(1f - spd / 12f);
            this.wheels[0].wheelC.steerAngle = Mathf.Lerp(this.wheelDir * authority, Mathf.Clamp(this.inYaw, -1f, 1f) * 75f, fade * Mathf.Clamp01(Mathf.Abs(this.inYaw) * 4f));
            for (int i = 1; i < this.wheels.Length; i++)
            {
                this.wheels[i].wheelC.steerAngle = 0f;
            }
        }

        /// <summary>
        /// Per-frame driver: runs the helpers in a fixed order, then the gear logic. The gear part
        /// runs only for aircraft that have a gear animator or gear parts.
        /// </summary>
        public override void Update()
        {
            base.Update();
            if (this.treeGuard == null && this.vehicleRB != null)
            {
                // Added once to the rigidbody's object, reusing one that is already there.
                this.treeGuard = this.vehicleRB.gameObject.GetComponent<MzAirTreeGuard>() ?? this.vehicleRB.gameObject.AddComponent<MzAirTreeGuard>();
            }
            this.Stealth();
            this.Eject();
            if (!this.gearSearched)
            {
                this.gearSearched = true;
                Transform gp = this.ModelTransform != null ? this.ModelTransform.Find("M/Gear") : null;
                this.gearAnim = gp != null ? gp.GetComponent<Animator>() : null;
                if (!this.retractGear)
                {
                    this.gearAnim = null;
                }
                else if (this.gearAnim == null)
                {
                    Log.Warning("[PellavioAir] gear animator M/Gear not found on " + this.entityId);
                }
                else
                {
                    // Speed 0 freezes the clip; gearT scrubs it directly below.
                    this.gearAnim.speed = 0f;
                    this.gearAnim.Play("GearAnim", 0, 0f);  // starts with the wheels down
                    this.gearAnim.Update(0f);
                }
            }
            this.PartsTick();
            this.CargoTick();
            this.ParkTick();
            this.Sound();
            this.Hud();
            this.Diag();
            if (this.gearAnim == null && this.gearParts.Count == 0)
            {
                return;
            }
            // Height is sampled four times a second, and the gear follows its trend.
            if (Time.time >= this.aglNext)
            {
                this.aglNext = Time.time + 0.25f;
                float agl = this.Agl();
                float spd = this.vehicleRB != null ? this.vehicleRB.velocity.magnitude : 0f;
                // A failed reading neither moves the gear nor replaces lastAgl.
                bool reading = agl >= 0f;
                if (reading)
                {
                    if (this.lastAgl >= 0f)  // two readings are needed for a trend
                    {
                        // climbing through the gear-up height at flying speed: gear up
                        if (this.hasDriver && spd > 0.8f * this.stallSpeed && this.lastAgl < this.gearUpAlt && agl >= this.gearUpAlt)
                        {
                            this.gearWantUp = true;
                        }
                        // descending through the gear-down height: gear down
                        if (this.lastAgl > this.gearDownAlt && agl <= this.gearDownAlt)
                        {
                            this.gearWantUp = false;
                        }
                    }
                    this.lastAgl = agl;
                }
                // without a pilot and nearly stopped, the gear is down
                if (!this.hasDriver && spd < 5f)
                {
                    this.gearWantUp = false;
                }
            }
            // G flips the wish, except for gear that is down, on the wheels and slower than 80% of
            // stall speed, which stays down.
            if (this.hasDriver && !this.isEntityRemote && MzIn.KeyDown(KeyCode.G, MzKeys.Gear) && !UiBusy())
            {
                // gear that is down, on the ground and slow stays down
                bool grounded = this.gearT < 0.05f && this.GetWheelsOnGround() > 0;
                bool slow = this.vehicleRB == null || this.vehicleRB.velocity.magnitude < 0.8f * this.stallSpeed;
                if (this.gearWantUp || !(grounded && slow))
                {
                    this.gearWantUp = !this.gearWantUp;
                }
            }
            float goal = this.gearWantUp ? 1f : 0f;
            if (this.gearT != goal)
            {
                // Example: gearSeconds 5 moves gearT by 0.2 per second, so a full retraction takes
                // five seconds.
                this.gearT = Mathf.MoveTowards(this.gearT, goal, Time.deltaTime / Mathf.Max(0.5f, this.gearSeconds));
                if (this.gearAnim != null)
                {
                    this.gearAnim.Play("GearAnim", 0, this.gearT);  // normalizedTime is the gear position itself
                    this.gearAnim.Update(0f);
                }
            }
            this.GearParts(this.gearT);
            bool down = this.gearT < 0.05f;
            // wheel colliders are only enabled while the gear is down
            bool changed = false;
            for (int i = 0; i < this.wheels.Length; i++)
            {
                if (this.wheels[i].wheelC != null && this.wheels[i].wheelC.enabled != down)
                {
                    changed = true;
                }
            }
            if (changed)
            {
                Rigidbody rb = this.vehicleRB;
                // Velocity is saved and restored around the switch, and WheelFix watches the next
                // three physics steps.
                bool fix = rb != null && !rb.isKinematic && !this.isEntityRemote;
                if (fix)
                {
                    this.wheelFixV = rb.velocity;
                    this.wheelFixW = rb.angularVelocity;
                }
                for (int i = 0; i < this.wheels.Length; i++)
                {
                    if (this.wheels[i].wheelC != null && this.wheels[i].wheelC.enabled != down)
                    {
                        this.wheels[i].wheelC.enabled = down;
                    }
                }
                if (fix)
                {
                    rb.velocity = this.wheelFixV;  // switching the wheel colliders must not cost the aircraft its speed
                    rb.angularVelocity = this.wheelFixW;
                    this.wheelFixSteps = 3;
                }
            }
        }

        // for a few physics steps after a gear switch, speed that was suddenly lost is put back
        protected void WheelFix(Rigidbody rb)
        {
            if (this.wheelFixSteps <= 0)
            {
                return;
            }
            this.wheelFixSteps--;
            // Only when the saved speed is over 2 m/s. Losing more than 30% of it (below 0.49 in
            // squared terms) counts as sudden.
            if (this.wheelFixV.sqrMagnitude > 4f)
            {
                if (rb.velocity.sqrMagnitude < this.wheelFixV.sqrMagnitude * 0.49f)
                {
                    Log.Out("[PellavioAir] gear switch: speed put back (" + rb.velocity.magnitude.ToString("F1") + " to " + this.wheelFixV.magnitude.ToString("F1") + " m/s)");
                    rb.velocity = this.wheelFixV;
                    rb.angularVelocity = this.wheelFixW;
                    return;
                }
            }
            // Otherwise the saved velocity follows the current one, so ordinary slowing is never
            // undone.
            this.wheelFixV = rb.velocity;
            this.wheelFixW = rb.angularVelocity;
        }

        /// <summary>
        /// Physics steps left in which WheelFix may put wheelFixV and wheelFixW back.
        /// </summary>
        private int wheelFixSteps;

        private Vector3 wheelFixV;

        private Vector3 wheelFixW;

        // ---- Sound ----
        // idle and power loops cross-faded by throttle, plus one-shot start and stop clips, all played
        // through copies of the game's vehicle audio source prefab
        private bool comSet;
        private MzAirTreeGuard treeGuard;
        private bool gearSearched;
        private Animator gearAnim;
        private const string SourcePrefab = "@:Sounds/Prefabs/AudioSource_Vehicle.prefab";
        /// <summary>
        /// Shared by all aircraft and keyed by asset path. A failed load is stored as null, so it
        /// is not tried again.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        private AudioClip cIdle;
        private AudioClip cPower;
        private AudioClip cStart;
        private AudioClip cStop;
        private static GameObject srcPrefab;
        private bool soundLoaded;
        private bool soundFailed;
        private AudioSource sIdle;
        private AudioSource sPower;
        private AudioSource sShot;
        private float baseVol = 1f;
        /// <summary>
        /// Seconds since the start clip began; it starts at 99, so no fade waits on a start that
        /// never played.
        /// </summary>
        private float sinceStart = 99f;
        /// <summary>
        /// Overall loop volume from 0 to 1.
        /// </summary>
        private float master;
        /// <summary>
        /// Throttle as the sound follows it, smoothed.
        /// </summary>
        private float sndThr;
        private bool wasRunning;
        private float diagNext;
        private MzAirContactProbe probe;

        /// <summary>
        /// Builds the asset path from the mod, bundle and prefix properties plus the suffix n.
        /// </summary>
        private AudioClip Clip(string n)
        {
            string path = "#@modfolder(" + this.sndMod + "):Resources/" + this.sndBundle + "?" + this.sndPrefix + n;
            if (clips.TryGetValue(path, out AudioClip clip))
            {
                return clip;
            }
            clip = DataLoader.LoadAsset<AudioClip>(path, false);
            if (clip == null)
            {
                Log.Error("[PellavioAir] sound clip not found: " + path);
            }
            clips[path] = clip;
            return clip;
        }

        /// <summary>
        /// Loads the four clips once, and turns sound off for good on any failure. The start clip
        /// plays when the engine starts and the stop clip when it stops. The idle and power loops
        /// run under a master volume that fades in and out, and a smoothed throttle mixes them.
        /// </summary>
        private void Sound()
        {
            if (GameManager.IsDedicatedServer || this.soundFailed)
            {
                return;
            }
            if (!this.soundLoaded)
            {
                this.soundLoaded = true;
                if (this.sndMod.Length == 0 || this.sndBundle.Length == 0)
                {
                    this.soundFailed = true;
                    Log.Warning("[PellavioAir] no engine sound set (airSoundMod / airSoundBundle) on " + this.entityId);
                    return;
                }
                this.cIdle = this.Clip("_idle");
                this.cPower = this.Clip("_power");
                this.cStart = this.Clip("_start");
                this.cStop = this.Clip("_stop");
                srcPrefab = DataLoader.LoadAsset<GameObject>(SourcePrefab, false);
                if (this.cIdle == null || this.cPower == null || this.cStart == null || this.cStop == null || srcPrefab == null || srcPrefab.GetComponent<AudioSource>() == null)
                {
                    this.soundFailed = true;
                    Log.Error("[PellavioAir] jet sound off (clips or sound source missing)");
                    return;
                }
            }
            if (this.sIdle == null)
            {
                if (srcPrefab == null)
                {
                    return;
                }
                this.baseVol = srcPrefab.GetComponent<AudioSource>().volume;
                Transform at = this.PhysicsTransform != null ? this.PhysicsTransform : this.transform;
                this.sIdle = this.Src(at, this.cIdle, true);
                this.sPower = this.Src(at, this.cPower, true);
                this.sShot = this.Src(at, null, false);
            }
            float dt = Time.deltaTime;
            bool running = this.IsEngineRunning;
            if (running && !this.wasRunning)
            {
                this.sShot.Stop();
                this.sShot.clip = this.cStart;
                this.sShot.volume = this.baseVol;
                this.sShot.Play();
                this.sinceStart = 0f;
                this.sIdle.Play();
                this.sPower.Play();
            }
            if (!running && this.wasRunning)
            {
                this.sShot.Stop();
                this.sShot.clip = this.cStop;
                this.sShot.volume = this.baseVol * Mathf.Max(0.3f, this.master);
                this.sShot.Play();
            }
            this.wasRunning = running;
            this.sinceStart += dt;
            // the loops fade in over the last four seconds of the start clip
            float startLen = this.cStart.length;
            // Example: with a 6 s start clip, the loops are silent for 2 s, at half by 4 s and
            // full at 6 s.
            float want = running ? Mathf.Clamp01((this.sinceStart - (startLen - 4f)) / 4f) : 0f;
            if (running && this.throttle > 0.3f)
            {
                want = Mathf.Max(want, 1f);
            }
            // Rises over 0.5 s and falls over 1.2 s.
            this.master = Mathf.MoveTowards(this.master, want, dt / (want > this.master ? 0.5f : 1.2f));
            // Remote aircraft return early from PlanePhysics, so their throttle is never updated
            // here; their speed over topSpeed is used in its place.
            float thr = !this.isEntityRemote ? this.throttle : this.vehicleRB != null ? Mathf.Clamp01(this.vehicleRB.velocity.magnitude / this.topSpeed) : 0f;
            this.sndThr = Mathf.MoveTowards(this.sndThr, thr, dt * 0.8f);
            // At full throttle the idle loop drops to 45% volume and 25% higher pitch, while the
            // power loop rises from silence to full volume and from 0.85 to 1.2 pitch.
            this.sIdle.volume = this.baseVol * this.master * (1f - 0.55f * this.sndThr);
            this.sIdle.pitch = 1f + 0.25f * this.sndThr;
            this.sPower.volume = this.baseVol * this.master * Mathf.Pow(this.sndThr, 0.8f);
            this.sPower.pitch = 0.85f + 0.35f * this.sndThr;
            // The loops stop once fully faded with the engine off; otherwise they are kept
            // playing.
            if (this.master <= 0f && !running)
            {
                if (this.sIdle.isPlaying)
                {
                    this.sIdle.Stop();
                }
                if (this.sPower.isPlaying)
                {
                    this.sPower.Stop();
                }
            }
            else if (!this.sIdle.isPlaying)
            {
                this.sIdle.Play();
                this.sPower.Play();
            }
        }

        /// <summary>
        /// Copies the audio source prefab under the aircraft, stopped and silent, with Doppler off.
        /// </summary>
        private AudioSource Src(Transform at, AudioClip c, bool loop)
        {
            GameObject go = Instantiate(srcPrefab, at, false);
            go.name = "mzAirSound";
            AudioSource s = go.GetComponent<AudioSource>();
            s.clip = c;
            s.loop = loop;
            s.playOnAwake = false;
            s.Stop();
            s.volume = 0f;
            s.dopplerLevel = 0f;
            if (c != null && loop)
            {
                s.time = UnityEngine.Random.Range(0f, c.length * 0.9f);  // loops start at a random point
            }
            return s;
        }

        /// <summary>
        /// Debug log every 2 s for the local pilot: engine, input and speed state, then rigidbody,
        /// contact and per-wheel readings.
        /// </summary>
        private void Diag()
        {
            if (!MzDbg.On)
            {
                return;
            }
            if (!this.hasDriver || this.isEntityRemote || this.GetAttachedPlayerLocal() == null || Time.time < this.diagNext)
            {
                return;
            }
            this.diagNext = Time.time + 2f;
            Rigidbody rb = this.vehicleRB;
            float fuel = this.vehicle != null ? this.vehicle.GetFuelLevel() : -1f;
            Log.Out(string.Format("[PellavioAir] pilot: engine {0}, fuel {1:0.0}, throttle {2:0.00}, W {3}, ui busy {4}, speed {5:0.0} m/s, wheels on ground {6}, gear {7:0.00}, kinematic {8}, velocityMax {9:0}", this.IsEngineRunning, fuel, this.throttle, MzIn.Key(KeyCode.W), UiBusy(), rb != null ? rb.velocity.magnitude : -1f, this.GetWheelsOnGround(), this.gearT, rb != null && rb.isKinematic, this.velocityMax));
            if (rb == null)
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            if (this.probe == null)
            {
                this.probe = rb.gameObject.GetComponent<MzAirContactProbe>() ?? rb.gameObject.AddComponent<MzAirContactProbe>();
            }
            Transform pt = this.PhysicsTransform;
            sb.AppendFormat("[PellavioAir] hold: fwd speed {7:0.00} m/s, mass {0:0}, drag {1:0.00}, constraints {2}, sleeping {3}, centre of mass {4}, thrust dir {5}, contacts: {6}", rb.mass, rb.drag, rb.constraints, rb.IsSleeping(), rb.centerOfMass.ToString("F2"), pt != null ? pt.forward.ToString("F2") : "?", this.probe.Take(), Vector3.Dot(rb.velocity, pt != null ? pt.forward : Vector3.forward));
            if (this.wheels != null)
            {
                foreach (EntityVehicle.Wheel w in this.wheels)
                {
                    if (w == null || w.wheelC == null)
                    {
                        continue;
                    }
                    bool grounded = w.wheelC.GetGroundHit(out WheelHit hit);
                    sb.AppendFormat(" | {0}: motor {1:0.000} brake {2:0} rpm {3:0} ground {4} load {5:0} slip {6:0.00}", w.wheelC.name, w.wheelC.motorTorque, w.wheelC.brakeTorque, w.wheelC.rpm, grounded, grounded ? hit.force : 0f, grounded ? hit.forwardSlip : 0f);
                }
            }
            Log.Out(sb.ToString());
        }

        // stealth: flying high enough with a pilot aboard, outside a blood moon
        private void Stealth()
        {
            if (Time.time < this.stealthNext)
            {
                return;
            }
            this.stealthNext = Time.time + 0.25f;
            // Refreshes the height every 0.25 s for the HUD and stealth. With no ray hit, it reads
            // 0 when sitting on the wheels with the gear down; otherwise it keeps the last value.
            float agl = this.Agl();
            if (agl >= 0f)
            {
                this.aglNow = agl;
            }
            else if (this.gearT < 0.05f && this.GetWheelsOnGround() > 0)
            {
                this.aglNow = 0f;
            }
            bool was = this.stealthy;
            this.stealthy = this.stealthOn && this.hasDriver && this.aglNow > StealthAgl && this.world != null && !this.world.isEventBloodMoon;
            if (this.stealthy != was && MzDbg.On)
            {
                Log.Out("[PellavioAir] " + this.entityId + " stealth " + (this.stealthy ? "on" : "off") + " at " + this.aglNow.ToString("F0") + " m");
            }
        }

        // holding Z ejects the pilot, who is thrown up and opens a parachute at the top
        private void Eject()
        {
            if (!this.ejectOn || !this.hasDriver || this.isEntityRemote || GameManager.IsDedicatedServer)
            {
                this.zHeld = 0f;
                return;
            }
            EntityPlayerLocal player = this.GetAttachedPlayerLocal();
            if (player == null || UiBusy() || !MzIn.Key(KeyCode.Z, MzKeys.Eject))
            {
                this.zHeld = 0f;
                return;
            }
            // Letting go of Z resets the count, so it must be held for one second without a break.
            this.zHeld += Time.deltaTime;
            if (this.zHeld < EjectHold)
            {
                return;
            }
            this.zHeld = 0f;
            vp_FPController fp = player.vp_FPController;
            player.SendDetach();
            if (fp != null)
            {
                // Launch speed from v = √(2gh), with h = EjectApex and g taken from the
                // controller's own gravity scale.
                float g = Mathf.Abs(Physics.gravity.y * fp.PhysicsGravityModifier * 0.002f);
                fp.m_FallSpeed = Mathf.Sqrt(2f * g * EjectApex);
                // The current height is recorded as the highest point of the fall.
                fp.m_MaxHeight = fp.Transform.position.y;
            }
            MzAirChute.Start(player, this.entityId);
            GameManager.ShowTooltip(player, "EJECT! Parachute opens at the top (hold Shift to drop faster)", false, false, 0f);
            Log.Out("[PellavioAir] pilot ejected from " + this.entityId + " at " + this.aglNow.ToString("F0") + " m, " + (this.vehicleRB != null ? this.vehicleRB.velocity.magnitude : 0f).ToString("F0") + " m/s");
        }

        // height above whatever is under the aircraft, up to 400 m; -1 when nothing is found
        public float Agl()
        {
            if (this.PhysicsTransform == null)
            {
                // Without a physics transform, the aircraft reads as on the ground.
                return 0f;
            }
            // Cast down 404 m from 4 m above the aircraft; layer mask ~4 leaves out layer 2.
            // Anything hit above the aircraft's own position reads as 0.
            RaycastHit[] hits = Physics.RaycastAll(this.PhysicsTransform.position + Vector3.up * 4f, Vector3.down, 404f, ~4, QueryTriggerInteraction.Ignore);
            float best = -1f;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (c == null || this.own.Contains(c))
                {
                    continue;
                }
                if (this.vehicleRB != null && c.attachedRigidbody == this.vehicleRB)
                {
                    continue;
                }
                if (best < 0f || hits[i].distance < best)
                {
                    best = hits[i].distance;
                }
            }
            // Distance minus the 4 m start offset, never below zero.
            return best < 0f ? -1f : Mathf.Max(0f, best - 4f);
        }

        // ---- HUD ----
        // lines drawn as a mesh on the plate of glass given by airHud, as seen from the pilot's eye
        private static Material hudMat;
        /// <summary>
        /// Static: one failure turns the HUD off for every aircraft.
        /// </summary>
        private static bool hudOff;
        /// <summary>
        /// Transform of the body mesh that the plate corners are measured in.
        /// </summary>
        private Transform hudFrame;
        private bool hudSearched;
        private GameObject hudGo;
        private Mesh hudMesh;
        /// <summary>
        /// Per-frame plate geometry: hE is the eye position, hN the unit normal toward the eye, hO
        /// the origin on the glass, and hX and hY the in-plane axes.
        /// </summary>
        private Vector3 hE;
        private Vector3 hN;
        private Vector3 hO;
        private Vector3 hX;
        private Vector3 hY;
        private static GUIStyle dataStyle;
        private static Texture2D dataBg;

        /// <summary>
        /// Rebuilds the HUD mesh every frame while the local pilot's camera is within 1.6 m of the
        /// plate centre. Each mark is a direction in the world. Seg projects it from the eye onto
        /// the glass, clips it to the plate and adds it as a thin quad, so the horizon and ladder
        /// stay lined up with the outside.
        /// </summary>
        private void Hud()
        {
            if (hudOff || this.hudPlate == null || GameManager.IsDedicatedServer)
            {
                return;
            }
            bool want = this.hasDriver && !this.isEntityRemote && this.GetAttachedPlayerLocal() != null;
            Camera main = Camera.main;
            if (want && !this.hudSearched)
            {
                this.hudSearched = true;
                if (this.ModelTransform != null)
                {
                    foreach (MeshFilter mf in this.ModelTransform.GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (mf.sharedMesh != null && (mf.name == "Body" || mf.sharedMesh.name.Contains("_Body")))  // the airframe body mesh
                        {
                            this.hudFrame = mf.transform;
                            break;
                        }
                    }
                }
                if (this.hudFrame == null)
                {
                    // Not finding the body mesh turns the HUD off for all aircraft.
                    Log.Warning("[PellavioAir] HUD off: f117_Body mesh not found");
                    hudOff = true;
                    return;
                }
            }
            Vector3[] w = new Vector3[4];
            if (want && main != null && this.hudFrame != null)
            {
                for (int i = 0; i < 4; i++)
                {
                    w[i] = this.hudFrame.TransformPoint(this.hudPlate[i]);
                }
                Vector3 c = (w[0] + w[1] + w[2] + w[3]) * 0.25f;
                this.hE = main.transform.position;
                if (Vector3.Distance(this.hE, c) > 1.6f)
                {
                    want = false;  // not in the pilot seat
                }
                else
                {
                    // normal toward the eye
                    this.hN = Vector3.Cross(w[1] - w[0], w[3] - w[0]).normalized;
                    if (Vector3.Dot(this.hE - w[0], this.hN) < 0f)
                    {
                        this.hN = -this.hN;
                    }
                    // drawn a few millimetres off the glass, toward the eye
                    this.hO = w[0] + this.hN * 0.003f;
                    // hX runs along the first edge; hY is the in-plane perpendicular, turned
                    // toward the fourth corner.
                    this.hX = (w[1] - w[0]).normalized;
                    this.hY = Vector3.Cross(this.hN, this.hX).normalized;
                    if (Vector3.Dot(this.hY, w[3] - w[0]) < 0f)
                    {
                        this.hY = -this.hY;
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        // hPoly is the plate outline in plate axes, which Clip uses.
                        this.hPoly[i] = this.To2(w[i] + this.hN * 0.003f);
                    }
                }
            }
            else
            {
                want = false;
            }

            if (!want)
            {
                if (this.hudGo != null && this.hudGo.activeSelf)
                {
                    this.hudGo.SetActive(false);
                }
                return;
            }
            if (this.hudGo == null && !this.MakeHud())
            {
                return;
            }
            if (!this.hudGo.activeSelf)
            {
                this.hudGo.SetActive(true);
            }
            this.hv.Clear();
            this.hi.Clear();
            Transform tr = this.PhysicsTransform != null ? this.PhysicsTransform : this.transform;
            Vector3 up = Vector3.up;
            Vector3 fwd = tr.forward;
            // Heading reference: the nose direction flattened onto the horizontal.
            Vector3 horiz = Vector3.ProjectOnPlane(fwd, up);
            if (horiz.sqrMagnitude < 0.0001f)
            {
                horiz = Vector3.ProjectOnPlane(tr.up, up);  // nose straight up or down: the roof direction still gives a heading
            }
            horiz.Normalize();

            // the horizon line, with a gap in the middle
            this.Arc(0f, -40f, -4f, 4f);
            // Horizon: 4° pieces from 40° either side of the heading, leaving the middle 8° clear.
            this.Arc(0f, 4f, 40f, 4f);

            // pitch ladder, a bar every 5 degrees
            for (int pitch = -30; pitch <= 30; pitch += 5)
            {
                // Bars every 5° from −30 to 30. Above the horizon they are solid, from 3.5° to 10°
                // on each side.
                if (pitch == 0)
                {
                    continue;
                }
                if (pitch > 0)
                {
                    this.Bar(horiz, pitch, -10f, -3.5f);
                    this.Bar(horiz, pitch, 3.5f, 10f);
                }
                else
                {
                    // negative pitch: dashed
                    for (int gi = 0; gi < 3; gi++)
                    {
                        // Dashes 1.4° long, starting 3.5°, 5.8° and 8.1° from the centre.
                        float a = 3.5f + gi * 2.3f;
                        this.Bar(horiz, pitch, -(a + 1.4f), -a);
                        this.Bar(horiz, pitch, a, a + 1.4f);
                    }
                }
                // End ticks 1.2° long, pointing toward the horizon.
                float inward = pitch > 0 ? -1.2f : 1.2f;
                this.Seg(Dir(horiz, -10f, pitch), Dir(horiz, -10f, pitch + inward));
                this.Seg(Dir(horiz, 10f, pitch), Dir(horiz, 10f, pitch + inward));
            }

            // gear down: a dashed line below the horizon
            if (this.gearT < 0.5f)
            {
                // Dashes 1.1° long every 2° from −9° to 9°, 3° below the horizon, shown while the
                // gear is more than half down.
                for (float b = -9f; b < 9f; b += 2f)
                {
                    this.Bar(horiz, -3f, b, b + 1.1f);
                }
            }

            Vector3 vel = this.vehicleRB != null ? this.vehicleRB.velocity : Vector3.zero;  // flight path marker: small circle with wings and a fin
            // Drawn only above 3 m/s.
            if (vel.magnitude > 3f)
            {
                Vector3 vd = vel.normalized;
                Vector3 side = Vector3.Cross(up, vd);
                if (side.sqrMagnitude < 0.0001f)
                {
                    side = tr.right;  // nearly straight up or down: any side will do
                }
                side.Normalize();
                Vector3 top = Vector3.Cross(vd, side).normalized;
                // A circle of 0.9° radius in 12 pieces, wings out to 2.4° and a fin up to 1.8°,
                // all placed around the velocity direction.
                Vector3 vfrom = Off(vd, side, top, 0.9f, 0f);
                for (int i = 1; i <= 12; i++)
                {
                    float t = i * Mathf.PI * 2f / 12f;
                    Vector3 vt = Off(vd, side, top, 0.9f * Mathf.Cos(t), 0.9f * Mathf.Sin(t));
                    this.Seg(vfrom, vt);
                    vfrom = vt;
                }
                this.Seg(Off(vd, side, top, 0.9f, 0f), Off(vd, side, top, 2.4f, 0f));
                this.Seg(Off(vd, side, top, -0.9f, 0f), Off(vd, side, top, -2.4f, 0f));
                this.Seg(Off(vd, side, top, 0f, 0.9f), Off(vd, side, top, 0f, 1.8f));
            }

            // the boresight mark along the nose
            Vector3 right = tr.right;
            Vector3 nose = tr.up;
            // Boresight: a W through seven points, ±2.6° wide, with its inner points 0.8° below
            // the nose line.
            float[] r = new float[] { -2.6f, -1.4f, -0.7f, 0f, 0.7f, 1.4f, 2.6f };
            float[] k = new float[] { 0f, 0f, -0.8f, 0f, -0.8f, 0f, 0f };
            for (int i = 0; i < 6; i++)
            {
                this.Seg(Off(fwd, right, nose, r[i], k[i]), Off(fwd, right, nose, r[i + 1], k[i + 1]));
            }

            // The mesh is replaced whole every frame.
            this.hudMesh.Clear();
            this.hudMesh.SetVertices(this.hv);
            this.hudMesh.SetTriangles(this.hi, 0);
            this.hudMesh.RecalculateBounds();
        }

        /// <summary>
        /// Creates the shared line material once: green, additive, drawn on both sides, with no
        /// depth writes and late in the transparent queue. Then creates this aircraft's own mesh
        /// object. The object has no parent and an identity transform, because the vertices are
        /// written in world space.
        /// </summary>
        private bool MakeHud()
        {
            if (hudMat == null)
            {
                // The first of the three shaders found is used; if none is found, the HUD turns
                // off for all aircraft.
                Shader sh = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (sh == null)
                {
                    hudOff = true;
                    Log.Warning("[PellavioAir] HUD off: no line shader found");
                    return false;
                }
                hudMat = new Material(sh);
                hudMat.color = new Color(0.35f, 1f, 0.5f, 0.9f);
                // additive blending: the lines brighten what is behind the glass
                hudMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                hudMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                hudMat.SetInt("_Cull", 0);
                hudMat.SetInt("_ZWrite", 0);
                hudMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                hudMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 200;  // after the cockpit glass
                Log.Out("[PellavioAir] HUD shader: " + sh.name);
            }
            this.hudGo = new GameObject("PellavioF117Hud");
            this.hudMesh = new Mesh();
            this.hudMesh.name = "PellavioF117Hud";
            this.hudMesh.MarkDynamic();
            this.hudGo.AddComponent<MeshFilter>().sharedMesh = this.hudMesh;
            MeshRenderer mr = this.hudGo.AddComponent<MeshRenderer>();
            mr.sharedMaterial = hudMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return true;
        }

        /// <summary>
        /// Frees the HUD object and its mesh, which are not children of the aircraft.
        /// </summary>
        private void OnDestroy()
        {
            if (this.hudGo != null)
            {
                Destroy(this.hudGo);
            }
            if (this.hudMesh != null)
            {
                Destroy(this.hudMesh);
            }
        }

        /// <summary>
        /// Coordinates of a world point in the plate's axes, measured from hO.
        /// </summary>
        private Vector2 To2(Vector3 p)
        {
            Vector3 d = p - this.hO;
            return new Vector2(Vector3.Dot(d, this.hX), Vector3.Dot(d, this.hY));
        }

        /// <summary>
        /// fwd must be horizontal. Elevation tilts it toward world up, then azimuth swings it
        /// around world up. Example: az 10, el 5 points 5° above the horizon and 10° right of the
        /// heading.
        /// </summary>
        private static Vector3 Dir(Vector3 fwd, float azDeg, float elDeg)
        {
            // zero elevation is the horizontal itself for any nose attitude
            float e = elDeg * Deg;
            Vector3 d = Mathf.Cos(e) * fwd + Mathf.Sin(e) * Vector3.up;
            return Quaternion.AngleAxis(azDeg, Vector3.up) * d;
        }

        // a direction offset from fwd by angles along r and u, in degrees
        private static Vector3 Off(Vector3 fwd, Vector3 r, Vector3 u, float xDeg, float yDeg)
        {
            // Offsets are tangents: xDeg 45 shifts the direction by one unit of r for each unit of
            // fwd.
            return (fwd + r * Mathf.Tan(xDeg * Deg) + u * Mathf.Tan(yDeg * Deg)).normalized;
        }

        /// <summary>
        /// One segment at a single elevation, between two azimuths.
        /// </summary>
        private void Bar(Vector3 fwd, float el, float a0, float a1)
        {
            this.Seg(Dir(fwd, a0, el), Dir(fwd, a1, el));
        }

        /// <summary>
        /// Draws in step-degree pieces, cutting the last piece short at a1. Nothing is drawn when
        /// the nose points straight up or down.
        /// </summary>
        private void Arc(float el, float a0, float a1, float step)
        {
            Vector3 h = Vector3.ProjectOnPlane((this.PhysicsTransform != null ? this.PhysicsTransform : this.transform).forward, Vector3.up);
            if (h.sqrMagnitude < 0.0001f)
            {
                return;
            }
            h.Normalize();
            for (float a = a0; a < a1 - 0.001f; a += step)
            {
                this.Seg(Dir(h, a, el), Dir(h, Mathf.Min(a + step, a1), el));
            }
        }

        // where the line of sight from the eye along d meets the glass
        private bool Hit(Vector3 d, out Vector2 q)
        {
            q = Vector2.zero;
            float den = Vector3.Dot(d, -this.hN);
            // Directions nearly parallel to the glass, or pointing back toward the eye's side, are
            // rejected.
            if (den < 0.001f)
            {
                return false;
            }
            float t = Vector3.Dot(this.hE - this.hO, this.hN) / den;
            q = this.To2(this.hE + d * t);
            return true;
        }

        /// <summary>
        /// Projects both ends, clips the segment to the plate, and emits a rectangle HudLine wide
        /// around it as two triangles. If either end misses the glass, the whole segment is
        /// dropped.
        /// </summary>
        private void Seg(Vector3 d0, Vector3 d1)
        {
            if (!this.Hit(d0, out Vector2 p0) || !this.Hit(d1, out Vector2 p1))
            {
                return;
            }
            if (!this.Clip(ref p0, ref p1))
            {
                return;
            }
            Vector2 dlt = p1 - p0;
            if (dlt.sqrMagnitude < 1e-10f)
            {
                return;
            }
            // Half-width offset at right angles to the segment, in plate units.
            Vector2 n = new Vector2(-dlt.y, dlt.x).normalized * (HudLine * 0.5f);
            int b = this.hv.Count;
            this.hv.Add(this.W(p0 - n));
            this.hv.Add(this.W(p0 + n));
            this.hv.Add(this.W(p1 + n));
            this.hv.Add(this.W(p1 - n));
            this.hi.Add(b);
            this.hi.Add(b + 1);
            this.hi.Add(b + 2);
            this.hi.Add(b);
            this.hi.Add(b + 2);
            this.hi.Add(b + 3);
        }

        private Vector3 W(Vector2 p)
        {
            return this.hO + this.hX * p.x + this.hY * p.y;
        }

        // clips a segment to the glass quad
        private bool Clip(ref Vector2 a, ref Vector2 b)
        {
            // Cyrus–Beck clipping against the four edges. The quad's centre decides which way each
            // edge normal must point to face inward.
            Vector2 c = (this.hPoly[0] + this.hPoly[1] + this.hPoly[2] + this.hPoly[3]) * 0.25f;
            float t0 = 0f, t1 = 1f;
            Vector2 d = b - a;
            for (int i = 0; i < 4; i++)
            {
                Vector2 p = this.hPoly[i];
                Vector2 e = this.hPoly[(i + 1) % 4] - p;
                Vector2 n = new Vector2(-e.y, e.x).normalized;
                if (Vector2.Dot(c - p, n) < 0f)
                {
                    n = -n;
                }
                p = p + n * 0.004f;  // inset 4 mm into the quad
                // The point a + d·t is inside this edge when (d·n)·t ≥ num. A positive den raises
                // the entry t0; a negative den lowers the exit t1.
                float num = Vector2.Dot(p - a, n);
                float den = Vector2.Dot(d, n);
                if (Mathf.Abs(den) < 1e-9f)
                {
                    // Parallel to the edge: wholly outside if a is outside, otherwise this edge
                    // does not cut the segment.
                    if (num > 0f)
                    {
                        return false;
                    }
                    continue;
                }
                float tt = num / den;
                if (den > 0f)
                {
                    t0 = Mathf.Max(t0, tt);
                }
                else
                {
                    t1 = Mathf.Min(t1, tt);
                }
                if (t0 > t1)
                {
                    return false;
                }
            }
            Vector2 na = a + d * t0;
            Vector2 nb = a + d * t1;
            a = na;
            b = nb;
            return true;
        }

        /// <summary>
        /// Draws the flight data strip on the Repaint pass only, for the local pilot.
        /// </summary>
        private void OnGUI()
        {
            if (GameManager.IsDedicatedServer || this.isEntityRemote || !this.hasDriver || this.GetAttachedPlayerLocal() == null)
            {
                return;
            }
            if (Event.current.type == EventType.Repaint)
            {
                this.FlightData();
            }
        }

        // a bottom-centre strip: throttle, radar altitude, vertical speed, speed, gear and stealth state
        private void FlightData()
        {
            // The style and background are built once and shared by all aircraft; the font scales
            // with screen height and is at least 13.
            if (dataStyle == null)
            {
                dataBg = new Texture2D(1, 1);
                dataBg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.45f));
                dataBg.Apply();
                dataStyle = new GUIStyle(GUI.skin.label);
                dataStyle.fontSize = Mathf.Max(13, Screen.height / 60);
                dataStyle.alignment = TextAnchor.MiddleCenter;
                dataStyle.fontStyle = FontStyle.Bold;
                dataStyle.normal.textColor = new Color(0.45f, 1f, 0.55f, 1f);
            }
            Vector3 v = this.vehicleRB != null ? this.vehicleRB.velocity : Vector3.zero;
            // Shows RALT --- before any reading, and >400 m for readings over 400 m.
            string ralt = this.aglNow < 0f ? "RALT ---" : this.aglNow > 400f ? "RALT >400 m" : "RALT " + this.aglNow.ToString("0") + " m";
            // THR shows the lever, not the spooled throttle. Speed is m/s × 3.6 in km/h, and GEAR
            // appears only on aircraft with moving gear.
            string s = "THR " + Mathf.RoundToInt(this.lever * 100f) + "%   " + ralt + "   VS " + (v.y >= 0f ? "+" : "") + v.y.ToString("0.0") + " m/s   " + (v.magnitude * 3.6f).ToString("0") + " km/h" + ((this.gearAnim != null || this.gearParts.Count > 0) ? "   GEAR " + (this.gearT < 0.05f ? "DOWN" : this.gearT > 0.95f ? "UP" : "MOVING") : "") + (this.stealthy ? "   STEALTH" : "");
            if (this is EntityMzHeli && MzAirOpt.EasyHeli)
            {
                // A tilt aircraft shows EASY only while its nacelle is below 0.5.
                bool assisted = !(this is EntityMzTilt) || (this as EntityMzTilt).nacelle < 0.5f;
                if (assisted)
                {
                    s += "   EASY";
                }
            }
            float w = dataStyle.fontSize * 40f;
            float h = dataStyle.fontSize * 1.9f;
            // Centred, with its bottom edge 10% of the screen height above the bottom of the
            // screen.
            Rect rect = new Rect((Screen.width - w) * 0.5f, Screen.height - h - Screen.height * 0.10f, w, h);
            GUI.DrawTexture(rect, dataBg);
            GUI.Label(rect, s, dataStyle);
            // the flare cue: gear down, low, descending and not yet on the wheels
            if (this.gearT < 0.05f && this.aglNow > 0.3f && this.aglNow < 8f && v.y < -1f && this.GetWheelsOnGround() == 0 && Mathf.Repeat(Time.time, 0.5f) < 0.3f)
            {
                // Blinks, shown for 0.3 s of every 0.5 s: gear down, between 0.3 and 8 m high,
                // sinking faster than 1 m/s, and no wheel touching.
                GUI.Label(new Rect(rect.x, rect.y - h * 1.2f, w, h), "FLARE", dataStyle);
            }
        }

        /// <summary>
        /// Vertex and index buffers for the HUD mesh, reused every frame.
        /// </summary>
        private readonly List<Vector3> hv = new List<Vector3>();
        private readonly List<int> hi = new List<int>();
        private Vector2[] hPoly = new Vector2[4];
    }
}
