/*
 * Flies an armed drone entirely from code. Launch checks the strip with StripCheck, records the
 * stand as home and enters TakeOff. From then on the physics-tick Auto method steps through Climb,
 * Orbit, Return, Final, Rollout, Taxi and Turn back to Parked, or through Dead when the tank runs
 * dry away from the stand. Each frame Update restores saved state once, moves the ground station
 * through StationTick, lowers and aims the cannon from the model's GunLift, GunYaw and GunPitch
 * nodes, and passes the deployed state to FireControl, which picks a target and a round. Set is
 * the only place the mode changes; it cancels any strike outside Orbit and rewrites the shared
 * state file that Restore reads back after a reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace BriteNor
{
    /// <summary>
    /// An armed drone that flies itself. It lifts off under its own power, circles its
    /// owner at its set height, points its cannon where it is told or at enemies that
    /// come near, and burns its fuel. It comes down on its own strip when recalled or
    /// when the fuel runs low. The stand it was launched from is "home", and recall
    /// brings it back onto it. Everything that changes is logged as "[PellavioDrone]".
    /// </summary>
    public class EntityMzDrone : EntityMzPlane
    {
        /// <summary>
        /// Flight phases in the order a normal sortie passes through them. StoreSave writes each
        /// member's integer value and Restore casts it back, so reordering the members changes how
        /// saved lines are read.
        /// </summary>
        public enum Mode
        {
            Parked,
            TakeOff,
            Climb,
            Orbit,
            Return,
            Final,
            Rollout,
            Taxi,
            Turn,
            Dead
        }

        // ------------------------------------------------------------------ settings
        public int ownerId = -1;        // the player it serves
        /// <summary>
        /// Overwritten in Init from airDroneAlt. Orbit flies at its centre's height plus this, and
        /// the centre is the living owner or, without one, the stand.
        /// </summary>
        public float orbitAlt = 120f;   // m above where its owner is standing (default from the machine)
        public float orbitRadius = 200f;// m
        /// <summary>
        /// Also the base of the approach geometry: the initial approach fix lies runLen + IafOut
        /// ahead of the stand, and Final aims at a touch-down point 0.7 × runLen out from it.
        /// </summary>
        public float runLen = 80f;      // m of strip it needs, and what the strip check walks
        /// <summary>
        /// Applied only in TakeOff, at full value on the wheels and at 35 % once off them, and
        /// scaled by throttle × 1.5 capped at 1.
        /// </summary>
        public float boost = 9f;        // m/s^2 of engine on the take-off roll
        /// <summary>
        /// Measured as the flat x/z distance from the owner to the stand, both in Recall and in
        /// Auto's fuel checks that choose between Return and Dead.
        /// </summary>
        public float recallRange = 40f; // m from its stand to its owner at which it will land
        /// <summary>
        /// A share of the tank as given by FuelShare, from 0 to 1. Only Launch clears lowFuelTold,
        /// so the warning comes at most once per flight.
        /// </summary>
        public float lowFuel = 0.12f;   // share at which it starts for home
        /// <summary>
        /// StripCheck counts bodies out to halfSpan + 1.5 m from the centre line and casts its wing
        /// rays at ±halfSpan, so with the default any body within 9.1 m to the side stops a launch.
        /// </summary>
        public float halfSpan = 7.6f;   // m from the centre line to the wing tip: stands clear of it
        public string note = "";        // last thing it said
        /// <summary>
        /// Auto burns (topSpeed / 1000) / kmPerL × throttle per second, with throttle no lower than
        /// idleThrottle. A zero or negative value turns burning off, because Auto checks kmPerL
        /// &gt; 0 first.
        /// </summary>
        private float kmPerL = 0.8f;    // read from the engine class
        // The cannon's barrel axis and turning axes, found from the model.
        private Vector3 gBarrel = Vector3.forward;    // barrel axis in the part's own frame
        /// <summary>
        /// Set in Update to the model's up axis expressed in GunYaw's own frame, so traverse turns
        /// about the aircraft's vertical whatever the part's own orientation.
        /// </summary>
        private Vector3 gYawAxis = Vector3.up;        // the part's own axis for traverse
        private Vector3 gPitchAxis = Vector3.right;   // and for elevation
        /// <summary>
        /// Update chooses +1 or -1 from a cross product so that a positive gunDown always tips the
        /// barrel below the model's horizontal.
        /// </summary>
        private float gPitchSign = 1f;                // whether +down angle on it moves the barrel down
        /// <summary>
        /// Key for MzAirWeapons.Get. When it has no entry, FireControl returns without aiming and
        /// GunItemHE gives an empty string.
        /// </summary>
        public int gunType = 214;     // MzAirWeapons id, read from the machine
        /// <summary>
        /// Measured from the owner, not from the drone. A target already held stays chosen out to
        /// 1.2 times this range.
        /// </summary>
        public float defendRange = 60f; // m at which an enemy in the open is engaged
        // Enemies within groupR of the target count as a group with it; groupN of them
        // make a group worth HEI.
        public float groupR = 4f;
        /// <summary>
        /// The count includes the target itself, so with the defaults the target plus two more
        /// enemies within 4 m of it make a cluster.
        /// </summary>
        public int groupN = 3;
        // The armour-piercing round, fired where HEI would endanger a player.
        public string gunAP = "mzAmmo25mmAPDS";

        // ------------------------------------------------------------------- runtime
        public Mode mode = Mode.Parked;
        /// <summary>
        /// World position recorded at launch. It is the point Taxi and Turn bring the drone back
        /// to, and the origin of the strip, the approach fix and the touch-down point.
        /// </summary>
        public Vector3 home;
        /// <summary>
        /// Heading in degrees from YawOf at launch. Take-off holds it, the approach is laid out
        /// along it, and Turn rotates the parked drone back onto it.
        /// </summary>
        public float homeYaw;
        /// <summary>
        /// Cleared when a Dead glide touches down. Rollout then brakes to a stop where it is and
        /// parks instead of taxiing.
        /// </summary>
        public bool homeSet;
        public bool autoDefend;                      // engages enemies in the open by itself
        /// <summary>
        /// Seconds spent in the present mode, advanced by fixed ticks in Auto and zeroed by Set. It
        /// drives the 45 s take-off, 60 s climb, 120 s taxi and 30 s turn limits.
        /// </summary>
        private float modeT;
        /// <summary>
        /// Next Time.time at which Auto writes its two-second flight log line.
        /// </summary>
        private float logNext;
        /// <summary>
        /// Cleared only in Launch, together with dryTold, so each message is given at most once per
        /// flight.
        /// </summary>
        private bool lowFuelTold;
        private bool dryTold;
        // Set each fixed tick by Auto(), and read by its flight loop.
        private bool deadBrake;
        /// <summary>
        /// Kept across ticks while in Final. The flight loop resets it and finalBrake to false in
        /// every other mode.
        /// </summary>
        private bool finalIdle;
        private bool finalBrake;
        /// <summary>
        /// Go-arounds since launch. After three, Final no longer sends the drone back to Return
        /// when it is misaligned, and an overshoot sends it to Orbit and zeroes the count.
        /// </summary>
        private int goArounds;
        /// <summary>
        /// tan 6° is about 0.105, so 300 m short of the touch-down point the wanted height is about
        /// 32 m above the stand.
        /// </summary>
        private const float GlideDeg = 6f;   // degrees of the approach slope
        /// <summary>
        /// With the default runLen of 80 m the fix lies 500 m ahead of the stand along homeYaw.
        /// </summary>
        private const float IafOut = 420f;   // m from it back down the strip to its initial approach fix
        /// <summary>
        /// Return flies at home.y + IafUp + 30, which is 80 m above the stand.
        /// </summary>
        private const float IafUp = 50f;     // m above the strip at that fix

        /// <summary>
        /// The side of the final it enters the approach on: the side it is on when the way
        /// back starts, so that the way in never crosses the strip.
        /// </summary>
        private float retSide;
        /// <summary>
        /// Read by NoteNow: while the drone flies, a note older than 30 s is reported as empty.
        /// </summary>
        public float noteAt;         // when it last said something

        // ---------------------------------------------------------- ground station
        // The model's "Station" part is left standing at the stand while the drone is
        // away, with an "mzDroneStation" marker on the map, and taken back in once the
        // drone is parked again.
        private Transform station;               // the "Station" part of the model, wherever it is parented now
        /// <summary>
        /// Captured together with stLocalPos and stLocalRot when the part is first found. StationIn
        /// restores all three.
        /// </summary>
        private Transform stationParent;         // and where it came from, to take it back in
        /// <summary>
        /// A bare GameObject created on first use and destroyed in OnEntityUnload. Parenting the
        /// station to it keeps the station from moving with the body.
        /// </summary>
        private Transform stationHolder;         // the holder that keeps it apart from the body while it is out
        private Vector3 stLocalPos;
        /// <summary>
        /// Stored with Origin.position added and reapplied each frame with the present
        /// Origin.position taken off, so a change in Origin does not move the station.
        /// </summary>
        private Vector3 stAbs;
        private Quaternion stLocalRot;
        private Quaternion stRot;
        /// <summary>
        /// The model is searched once. If it has no Station part, station stays null and
        /// StationTick returns early from then on.
        /// </summary>
        private bool stationLooked;
        private bool stationOut;
        /// <summary>
        /// Registered only when the owner is the local player; otherwise it stays null.
        /// </summary>
        private NavObject stationNav;
        public const string StationNav = "mzDroneStation";
        /// <summary>
        /// Next time the parked station is snapped to the ground. StationIn zeroes it so the snap
        /// runs on the next frame.
        /// </summary>
        private float stGroundT;
        /// <summary>
        /// The gun, as the model names it, lifted out so the code can move it.
        /// </summary>
        private Transform gLift;
        /// <summary>
        /// Together with gPitch, found by name under the model. gPitch is also handed out as
        /// GunBarrel.
        /// </summary>
        private Transform gYaw;
        private Transform gPitch;
        /// <summary>
        /// Rest poses captured when the parts are found. Each frame the applied pose is the rest
        /// pose combined with the present drop and angles, so no error builds up.
        /// </summary>
        private Vector3 gLift0;                       // the rest poses of the three nodes
        private Quaternion gYaw0;
        private Quaternion gPitch0;
        /// <summary>
        /// Set on the first frame the model is there, so a model without the gun parts is searched
        /// only once.
        /// </summary>
        private bool gunLooked;
        private bool gunFound;
        /// <summary>
        /// Moves at 1/2.5 per second, so a full deploy or stow takes 2.5 s. The gun counts as
        /// deployed only at 0.999 and above.
        /// </summary>
        private float gunT;                           // 0 stowed, 1 deployed
        private float gunYaw;
        /// <summary>
        /// Clamped to 0..85 degrees when aimed. gunYaw is kept in -180..180 through DeltaAngle.
        /// </summary>
        private float gunDown;                        // true angles now, degrees
        /// <summary>
        /// Cleared at the start of every FireControl call and set again only when there is an aim.
        /// Update's aiming therefore uses the value from the previous frame.
        /// </summary>
        public bool gunHasAim;
        public Vector3 gunAim;                        // where it should point
        /// <summary>
        /// With the smooth-step easing in Update, the mount is halfway down when gunT is 0.5.
        /// </summary>
        public const float GunDrop = 0.42f;           // m the mount comes down before it turns

        // ------------------------------------------------------------ fire control
        private float gunDevLog;
        private float gunPickAt;                      // when it last reviewed the round
        /// <summary>
        /// The time after which the hold-fire message may be given again, eight seconds after the
        /// last one.
        /// </summary>
        private float gunHoldTold;                    // when it last said it would not fire for fear of a player
        private int gunShotsHE;
        private int gunShotsAP;
        private bool gunClose;                        // a player is within the HE safe distance of the target
        private bool gunCluster;                      // enough enemies stand around the target
        /// <summary>
        /// Recorded each time a new target is taken.
        /// </summary>
        private int gunShots0;                        // shot count when the present target was taken
        /// <summary>
        /// Vertical speed on the last airborne tick of Final, logged as the sink rate at
        /// touch-down.
        /// </summary>
        private float lastAirVz;
        private Entity gunTarget;
        private float gunScanAt;
        /// <summary>
        /// Earliest time of the next shot: 60/rpm seconds after a shot, or 3 s after a failed take
        /// of rounds.
        /// </summary>
        private float gunNextShot;
        /// <summary>
        /// Fire sets this 0.35 s ahead, so a pointed place lapses unless Fire is called again.
        /// </summary>
        private float gunPointUntil;                  // a pointed place holds for this long unless repeated
        private bool gunPoint;                        // the operator pointed at a place
        private Vector3 gunPointAt;
        private int gunShots;
        private bool gunDry;
        /// <summary>
        /// Entity id that the cached gunClose and gunCluster belong to. A new target forces a fresh
        /// judgement at once rather than after the half-second wait.
        /// </summary>
        private int gunPickFor = -1;
        /// <summary>
        /// Last target logged as engaged, so the engaging line and gunShots0 change once per new
        /// target.
        /// </summary>
        private int gunTargetId = -1;
        /// <summary>
        /// Orbit clamps its centre at orbitRadius + EdgeKeep from the edge, 400 m by default, so
        /// the whole circle stays at least 200 m inside.
        /// </summary>
        private const float EdgeKeep = 200f;   // the working orbit, the initial approach
                                               // fix and the holding point stay this far off
                                               // the map edge; strip placement refuses below.
        // ----------------------------------------------------------------- strike
        public bool strike;                          // a missile attack is ordered
        private Vector3 strikeAt;
        /// <summary>
        /// Seconds since the strike was ordered, counted only in Orbit. Past 75 s without a release
        /// the attack is called off.
        /// </summary>
        private float strikeT;
        private bool strikeOut;                      // it holds its heading for the run at the mark
        // Line-of-sight check on the mark, run four times a second.
        private float losAt;           // next time the check runs
        /// <summary>
        /// Set true when a strike is ordered, so no missile can leave before the first check has
        /// run.
        /// </summary>
        private bool losBlocked;       // last reading: something stands between launch and mark
        /// <summary>
        /// The no-line message is given once per strike, and this flag also chooses which call-off
        /// message is used.
        /// </summary>
        private bool losTold;
        // Saved per drone, so that a drone that was in the air when it was unloaded
        // comes back flying instead of standing where it was. Written on every change
        // of mode and of its defence setting.
        private static Dictionary<int, string> dStore;
        /// <summary>
        /// The file the dictionary was read from. A different save directory makes StoreOpen read
        /// again.
        /// </summary>
        private static string dStorePath;
        /// <summary>
        /// Set before Restore reads anything. StoreSave writes nothing until it is set, so default
        /// field values never overwrite a stored line that has not been read yet.
        /// </summary>
        private bool restored;
        private bool restoredAway;   // a restored drone is in the air, its station possibly left at the stand: leaving a stand is detected for it

        // ------------------------------------------------------------------ loading

        public override void Init(int _entityClass, EntityInstanceAssets _assets, EModelInstanceAssets _eModelAssets)
        {
            // The base class runs first so that GetVehicle can supply the class properties. Any
            // exception while reading is logged, and values already read stay in place.
            base.Init(_entityClass, _assets, _eModelAssets);
            // Properties come from the Class block at class init, so they are parsed
            // here where they are available and cached as plain fields.
            try{
                var dp = GetVehicle() != null ? GetVehicle().Properties : null;
                if(dp != null){
                    dp.ParseFloat("airDroneAlt", ref orbitAlt);
                    dp.ParseFloat("airDroneRadius", ref orbitRadius);
                    dp.ParseFloat("airDroneRun", ref runLen);
                    dp.ParseFloat("airDroneBoost", ref boost);
                    dp.ParseFloat("airDroneLowFuel", ref lowFuel);
                    dp.ParseFloat("airDroneHalfSpan", ref halfSpan);
                    dp.ParseFloat("airDroneRecallRange", ref recallRange);
                    dp.ParseInt("airDroneGun", ref gunType);
                    dp.ParseString("airDroneGunAP", ref gunAP);
                    dp.ParseFloat("airDroneGroupR", ref groupR);
                    dp.ParseInt("airDroneGroupN", ref groupN);
                    dp.ParseFloat("airDroneDefendRange", ref defendRange);
                    DynamicProperties eng;
                    // The fuel rate sits in the vehicle's "engine" sub-class rather than in the
                    // drone's own block.
                    if(dp.Classes.TryGetValue("engine", out eng))
                        eng.ParseFloat("fuelKmPerL", ref kmPerL);
                }
            } catch(Exception e){ Log.Warning("[PellavioDrone] properties: " + e.Message); }
        }

        // ------------------------------------------------------------------ queries

        public float FuelShare
        {
            // Zero without a vehicle or with a zero capacity, otherwise level over capacity: 30 of
            // 120 gives 0.25.
            get
            {
                Vehicle v = GetVehicle();
                if(v == null) return 0f;
                float max = v.GetMaxFuelLevel();
                return max > 0f ? v.GetFuelLevel() / max : 0f;
            }
        }

        /// <summary>
        /// Every mode except Parked counts, including Rollout, Taxi and Turn on the ground.
        /// </summary>
        public bool Flying { get { return mode != Mode.Parked; } }

        private EntityAlive Owner
        {
            get
            {
                // Looked up from ownerId on every read, so it is null once the owner entity is
                // gone or ownerId is -1.
                World w = GameManager.Instance != null ? GameManager.Instance.World : null;
                if(w == null || ownerId < 0) return null;
                return w.GetEntity(ownerId) as EntityAlive;
            }
        }

        // ------------------------------------------------------------------ commands

        private static float YawOf(Vector3 v)
        {
            // Angle from +z towards +x, ignoring y: (1,0,0) gives 90 and (0,0,-1) gives 180.
            return Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Built as (sin, 0, cos) of yaw × Deg, the same axis convention as YawOf, giving a flat
        /// vector along a heading.
        /// </summary>
        private static Vector3 Dir(float yaw)
        {
            float r = yaw * Deg;
            return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
        }

        private void Set(Mode m)
        {
            // Setting the present mode again does nothing: modeT is not reset and nothing is
            // saved.
            if(m == mode) return;
            Log.Out("[PellavioDrone] " + entityId + ": " + mode + " -> " + m + " at " + position.ToString("F0") + ", fuel " + (FuelShare * 100f).ToString("F0") + " %");
            mode = m;
            modeT = 0f;
            // A strike does not survive leaving the station: it was the mission of
            // one flight of one machine, and a drone that comes back down must not
            // take off again carrying it.
            if(m != Mode.Orbit) strike = false;
            // Every mode change rewrites the state file, so a reload finds the latest phase.
            StoreSave();
        }

        /// <summary>
        /// What it last said, cleared while it flies once it is more than 30 s old.
        /// </summary>
        public string NoteNow
        {
            // On the ground the last note is kept indefinitely; in flight it lapses after 30 s.
            get { return Flying && Time.time - noteAt > 30f ? "" : note; }
        }

        /// <summary>
        /// Stores the note for NoteNow and Status, shows it to the owner only when the owner is the
        /// local player, and always logs it.
        /// </summary>
        private void Tell(string s)
        {
            note = s;
            noteAt = Time.time;
            var p = Owner as EntityPlayerLocal;
            if(p != null)
                GameManager.ShowTooltip(p, (EntityClass.entityClassName.Length > 0 ? Localization.Get(EntityClass.entityClassName) + ": " : "") + s);
            Log.Out("[PellavioDrone] " + entityId + ": " + s);
        }

        // --------------------------------------------------------------- ground station

        /// <summary>
        /// Leaves the model's ground station standing at the stand while the drone is
        /// away, with a marker on the map for it, and keeps it on the ground while the
        /// drone is parked.
        /// </summary>
        private void StationTick()
        {
            // A dedicated server does not move the station model.
            if(GameManager.IsDedicatedServer) return;
            if(!stationLooked && ModelTransform != null)
            {
                stationLooked = true;
                station = MzAirPlanes.FindDeep(ModelTransform, "Station");
                if(station != null)
                {
                    stationParent = station.parent;
                    stLocalPos = station.localPosition;
                    stLocalRot = station.localRotation;
                }
                Log.Out("[PellavioDrone] " + entityId + ": ground station " + (station != null ? "found" : "not on this model"));
            }
            if(station == null) return;

            // A drone with no stand, after a Dead landing, never leaves its station out.
            bool flying = mode != Mode.Parked && homeSet;
            if(flying && !stationOut)
            {
                stationOut = true;
                // Normally taken at the moment of take-off, while the body still stands on the
                // stand.
                stAbs = station.position + Origin.position;
                stRot = station.rotation;
                // After a restart it is already away, and no transition is seen:
                // where it is taken from is where the body will be put down.
                if(restoredAway)
                {
                    restoredAway = false;
                    // The body is away from the stand, so the station's offset from the body is
                    // measured now and laid out from home along homeYaw. A station 3 m behind the
                    // body ends up 3 m behind the stand on the launch heading.
                    Quaternion q0 = Quaternion.Euler(0f, homeYaw, 0f);
                    Vector3 rel0 = ModelTransform.InverseTransformPoint(station.position);
                    stAbs = home + q0 * rel0;
                    stRot = q0 * (Quaternion.Inverse(ModelTransform.rotation) * station.rotation);
                }
                if(stationHolder == null) stationHolder = new GameObject("PellavioDroneStation_" + entityId).transform;
                // Keeping the world pose here leaves the station where it stood when it is taken
                // out of the body.
                station.SetParent(stationHolder, true);
                try
                {
                    // Only a local owner gets the map marker. A failure to register is logged and
                    // the station is still left out.
                    if(Owner is EntityPlayerLocal && NavObjectManager.Instance != null)
                        stationNav = NavObjectManager.Instance.RegisterNavObject(StationNav, stAbs + Vector3.up * 0.4f);
                }
                catch(Exception e){ Log.Warning("[PellavioDrone] station marker: " + e.Message); }
                Log.Out("[PellavioDrone] " + entityId + ": ground station left at " + stAbs.ToString("F0") + (stationNav != null ? ", marker on" : ", no marker"));
            }
            else if(!flying && stationOut)
            {
                StationIn();
            }
            // While parked, the station is put back at its rest pose under the body once a second
            // and lowered or raised onto the ground.
            if(!stationOut && stationParent != null && Time.time > stGroundT)
            {
                stGroundT = Time.time + 1f;
                Vector3 want = stationParent.TransformPoint(stLocalPos);
                float gy;
                // Only ground within 3 m of the wanted height is used, so a missing or far-off hit
                // leaves the station at its rest height.
                if(StationGround(want, out gy) && Mathf.Abs(gy - want.y) < 3f) want.y = gy;
                station.position = want;
            }
            if(stationOut)
            {
                // Reapplied every frame so the station stays at its stored world point while the
                // holder or the origin changes.
                station.position = stAbs - Origin.position;
                station.rotation = stRot;
            }
        }

        /// <summary>
        /// Nearest ground under a point, for the station: the body and other entities
        /// do not count.
        /// </summary>
        private bool StationGround(Vector3 p, out float y)
        {
            // Casts 9 m down from 3 m above the point, covering 3 m above to 6 m below it. The
            // nearest hit that is neither the drone's own rigidbody nor part of any entity wins.
            y = 0f;
            float best = -1f;
            foreach(RaycastHit h in Physics.RaycastAll(p + Vector3.up * 3f, Vector3.down, 9f, -5, QueryTriggerInteraction.Ignore))
            {
                var c = h.collider;
                if(c == null) continue;
                if(vehicleRB != null && c.attachedRigidbody == vehicleRB) continue;
                if(c.GetComponentInParent<Entity>() != null) continue;
                if(best < 0f || h.distance < best)
                {
                    best = h.distance;
                    y = h.point.y;
                }
            }
            return best >= 0f;
        }

        private void StationIn()
        {
            // Returns at once when the station is not out, so it is safe to call it from both
            // StationTick and unload.
            if(!stationOut) return;
            stationOut = false;
            if(station != null && stationParent != null)
            {
                station.SetParent(stationParent, false);
                station.localPosition = stLocalPos;
                station.localRotation = stLocalRot;
            }
            // Zeroed so that the ground snap runs on the next frame.
            stGroundT = 0f;
            try
            {
                if(stationNav != null && NavObjectManager.Instance != null)
                    NavObjectManager.Instance.UnRegisterNavObject(stationNav);
            }
            catch{}
            stationNav = null;
            Log.Out("[PellavioDrone] " + entityId + ": ground station taken in");
        }

        /// <summary>
        /// Exceptions are swallowed so the base unload always runs. Destroying the holder keeps no
        /// stray object after the entity is gone.
        /// </summary>
        public override void OnEntityUnload()
        {
            try
            {
                StationIn();
                if(stationHolder != null) UnityEngine.Object.Destroy(stationHolder.gameObject);
            }
            catch{}
            base.OnEntityUnload();
        }

        // ------------------------------------------------------------ gun and its fire

        public bool GunReady { get { return gunFound && gunT >= 0.999f; } }

        /// <summary>
        /// The barrel transform, for code outside this file that needs the muzzle.
        /// </summary>
        public Transform GunBarrel { get { return gPitch; } }

        /// <summary>
        /// Muzzle point in the barrel node's own frame.
        /// </summary>
        public Vector3 GunMuzzleLocal { get { return new Vector3(0f, 0f, 2.122f); } }

        /// <summary>
        /// True when the barrel is within 1.5 degrees of the aim in traverse and
        /// elevation: the gate on firing, and what is shown.
        /// </summary>
        public bool GunOnTarget { get; private set; }

        /// <summary>
        /// The local side restores state once, then moves the station and the gun, then runs fire
        /// control; the gun part stops early on a model without the three gun nodes.
        /// </summary>
        public override void Update()
        {
            base.Update();

            // Once the rigidbody and the physics parent are there, this drone has come back
            // from a save: the state it was left in is given back to it here, once.
            if(!restored && vehicleRB != null && PhysicsTransform != null && !isEntityRemote)
                Restore();

            StationTick();

            // The cannon lives in the model: found once, moved from here.
            if(!gunLooked && ModelTransform != null)
            {
                gunLooked = true;
                gLift = MzAirPlanes.FindDeep(ModelTransform, "GunLift");
                gYaw = MzAirPlanes.FindDeep(ModelTransform, "GunYaw");
                gPitch = MzAirPlanes.FindDeep(ModelTransform, "GunPitch");
                // All three nodes must exist; a model missing any of them has no working gun at
                // all.
                gunFound = gLift != null && gYaw != null && gPitch != null;
                if(gunFound)
                {
                    gLift0 = gLift.localPosition;
                    gYaw0 = gYaw.localRotation;
                    gPitch0 = gPitch.localRotation;
                    // The barrel direction, found from the model itself: the longest axis of
                    // its mesh bounds gives the axis, and the side the mesh lies on the sign.
                    var mf = gPitch.GetComponentInChildren<MeshFilter>(true);
                    if(mf != null && mf.sharedMesh != null)
                    {
                        Bounds b = mf.sharedMesh.bounds;
                        Vector3 s = b.size;
                        Vector3 ax = s.x >= s.y && s.x >= s.z ? Vector3.right : s.y >= s.z ? Vector3.up : Vector3.forward;
                        Vector3 bar = mf.transform.TransformDirection(ax).normalized;
                        if(Vector3.Dot(mf.transform.TransformPoint(b.center) - gPitch.position, bar) < 0f) bar = -bar;
                        gBarrel = gPitch.InverseTransformDirection(bar).normalized;
                    }
                    // Traverse about the model's up, elevation about its right, in the parts'
                    // own frames.
                    gYawAxis = gYaw.InverseTransformDirection(ModelTransform.up).normalized;
                    gPitchAxis = gPitch.InverseTransformDirection(ModelTransform.right).normalized;
                    // And the elevation sign: which way about their own axis tips the barrel up.
                    Vector3 barNow = gPitch.TransformDirection(gBarrel);
                    // A positive rotation that would tip the barrel up instead is reversed by
                    // setting the sign to -1.
                    gPitchSign = Vector3.Dot(Vector3.Cross(ModelTransform.right, barNow), ModelTransform.up) < 0f ? 1f : -1f;
                    Log.Out("[PellavioDrone] " + entityId + ": gun axes: barrel in the aircraft's frame " + ModelTransform.InverseTransformDirection(barNow).ToString("F2")
                        + ", part axis " + gBarrel.ToString("F2") + ", yaw axis " + gYawAxis.ToString("F2") + ", pitch axis " + gPitchAxis.ToString("F2")
                        + " sign " + gPitchSign + ", trunnion at " + ModelTransform.InverseTransformPoint(gPitch.position).ToString("F2"));
                }
                Log.Out("[PellavioDrone] " + entityId + ": gun parts " + (gunFound ? "found" : "not on this model"));
            }
            // Without the gun, FireControl never runs and nothing is aimed.
            if(!gunFound) return;

            float dt = Time.deltaTime;
            // Airborne needs the drone flying, off the wheels, gearT above 0.9 and more than 15 m
            // of height by either the ground reading or the stand.
            bool airborne = Flying && !OnGround && gearT > 0.9f && (aglNow > 15f || (homeSet && position.y - home.y > 15f));
            // The gun deploys only in Climb and Orbit; in every other mode it slews home and is
            // drawn back in.
            bool on = airborne && (mode == Mode.Orbit || mode == Mode.Climb);
            float wantYaw = 0f, wantDown = 0f;
            GunOnTarget = false;
            if(on && gunT >= 0.999f)
            {
                if(gunHasAim){
                    // Yaw and downward angle from the trunnion to the aim point, in the
                    // model's frame.
                    Vector3 rel = ModelTransform.InverseTransformDirection((gunAim - Origin.position) - gPitch.position);
                    float flat = Mathf.Sqrt(rel.x * rel.x + rel.z * rel.z);
                    wantYaw = Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg;
                    wantDown = Mathf.Atan2(-rel.y, flat) * Mathf.Rad2Deg;
                } else { wantYaw = 0f; wantDown = 25f; }
                wantDown = Mathf.Clamp(wantDown, 0f, 85f);
            }
            // Aim behind the body is taken with the barrel lowered clear of the body.
            if(Mathf.Abs(wantYaw) > 140f || Mathf.Abs(gunYaw) > 140f) wantDown = Mathf.Max(wantDown, 12f);
            // A followed target is tracked directly; otherwise the gun slews at its own rate.
            if(gunHasAim && on && gunTarget != null && gunT >= 0.999f)
            {
                // A followed target is snapped to at once, with no slewing.
                gunYaw = Mathf.DeltaAngle(0f, wantYaw);
                gunDown = wantDown;
            }
            else
            {
                // Slewing runs at 180 degrees a second in traverse and 120 in elevation; a half
                // turn takes one second.
                gunYaw = Mathf.MoveTowardsAngle(gunYaw, wantYaw, 180f * dt);
                gunYaw = Mathf.DeltaAngle(0f, gunYaw);
                gunDown = Mathf.MoveTowards(gunDown, wantDown, 120f * dt);
            }
            // Without an aim, or when not deployed, GunOnTarget stays false, which blocks every
            // shot in FireControl.
            if(gunHasAim && on)
                GunOnTarget = Mathf.Abs(Mathf.DeltaAngle(gunYaw, wantYaw)) < 1.5f && Mathf.Abs(gunDown - wantDown) < 1.5f
                    && gunT >= 0.999f;
            // It is drawn back in only once the barrel has come back to rest.
            bool back = Mathf.Abs(gunYaw) < 0.5f && gunDown < 0.5f;
            if(on) gunT = Mathf.MoveTowards(gunT, 1f, dt / 2.5f);
            else if(back) gunT = Mathf.MoveTowards(gunT, 0f, dt / 2.5f);
            // Smooth-step of gunT: 0.25 gives about 0.156 and 0.5 gives 0.5.
            float e = gunT * gunT * (3f - 2f * gunT);
            // Lowered with a smooth start and stop.
            gLift.localPosition = gLift0 + Vector3.down * GunDrop * e;
            gYaw.localRotation = gYaw0 * Quaternion.AngleAxis(gunYaw, gYawAxis);
            gPitch.localRotation = gPitch0 * Quaternion.AngleAxis(gunDown * gPitchSign, gPitchAxis);

            // Runs even while stowed. With deployed false it only clears the target and returns.
            FireControl(on);
        }

        // The HEI round of its cannon.
        public string GunItemHE
        {
            // Empty when gunType has no weapon entry.
            get
            {
                var w = MzAirWeapons.Get(gunType);
                return w == null ? "" : w.item;
            }
        }

        /// <summary>
        /// Sight line check: the gun fires in the direction it is pointed, so a target
        /// with something between it and the barrel is not one it would take under fire.
        /// </summary>
        private bool GunSees(Entity en, Vector3 muzzle, float range, Rigidbody rb)
        {
            // Aims 1 m above the entity's position. Anything nearer than 20 m or beyond range is
            // refused. The ray stops 1.5 m short, and a hit on the entity itself still counts as
            // seen.
            Vector3 to = en.position + Vector3.up * 1f - muzzle;
            float dist = to.magnitude;
            if(dist > range || dist < 20f) return false;
            RaycastHit h;
            return !MzAirPlanes.Cast(muzzle - Origin.position, to / dist, dist - 1.5f, rb, out h) || h.collider.GetComponentInParent<Entity>() == en;
        }

        /// <summary>
        /// How close the HEI round can come before its blast reaches players: the round's own
        /// blast radius plus 2 m.
        /// </summary>
        private static float HeSafe(string item)
        {
            // Starts at 3 m when the item has no Explosion block or cannot be read: 3 gives 5 m,
            // and a RadiusEntities of 4 gives 6 m.
            float r = 3f;
            try{
                ItemValue iv = ItemClass.GetItem(item);
                var ic = iv != null ? iv.ItemClass : null;
                if(ic != null && ic.Properties.Classes.ContainsKey("Explosion"))
                    ic.Properties.Classes["Explosion"].ParseFloat("RadiusEntities", ref r);
            } catch{}
            return r + 2f;
        }

        /// <summary>
        /// A place on the ground given to it as a thing to deal with, on the operator's
        /// say-so: it becomes the aim for a few seconds at a time, ahead of any target
        /// being followed. The safety judgement runs on it as on a found target.
        /// </summary>
        public void GunAt(Vector3 worldPoint, float seconds)
        {
            // A repeated call only moves the deadline forward; the latest point replaces the
            // earlier one.
            gunPoint = true;
            gunPointAt = worldPoint;
            gunPointUntil = Time.time + seconds;
        }

        /// <summary>For the inspector and the list: what it reports about its gun.</summary>
        public string GunText()
        {
            // Round counts come from MzTurret.AirCount for the HEI item and for gunAP.
            var w = MzAirWeapons.Get(gunType);
            return (w != null ? w.name : "no gun")
                + ", HEI " + (w != null ? MzTurret.AirCount(null, this, w.item) : 0)
                + ", APDS " + MzTurret.AirCount(null, this, gunAP)
                + ", auto defend " + (autoDefend ? "on" : "off")
                + ", shots " + gunShots + " (HEI " + gunShotsHE + ", APDS " + gunShotsAP + ")"
                + (gunTarget != null ? ", target " + gunTarget.entityId : "");
        }

        /// <summary>
        /// Who gets shot at and with what, and nothing else: a place pointed at, or
        /// a visible enemy in the open that it is allowed to defend itself against. No
        /// target means no fire, so an idle drone does not loose off at nothing.
        /// </summary>
        private void FireControl(bool deployed)
        {
            gunHasAim = false;
            var w = MzAirWeapons.Get(gunType);
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            // With no gun, no world, on a dedicated server or while stowed, the target is dropped
            // and nothing fires.
            if(!deployed || w == null || world == null || GameManager.IsDedicatedServer){ gunTarget = null; return; }
            var p = Owner as EntityPlayerLocal;
            // Only the machine of a local owner fires. Any other client keeps its target but never
            // aims.
            if(p == null) return;

            // A lapsed point falls back to self-defence in the same call.
            if(gunPoint && Time.time > gunPointUntil) gunPoint = false;
            // Where the gun is and where it points, for finding targets and for the shots.
            Vector3 dir0 = gPitch.TransformDirection(gBarrel);
            // Muzzle point along the barrel in world coordinates with Origin added, matching
            // entity positions and gunAim.
            Vector3 muzzleW = gPitch.position + dir0 * GunMuzzleLocal.z + Origin.position;
            var rb = vehicleRB;

            // Self-defence: twice a second the nearest visible enemy within defendRange of
            // the owner is picked, while no place has been pointed at.
            if(!gunPoint && autoDefend && Time.time >= gunScanAt)
            {
                gunScanAt = Time.time + 0.5f;
                Entity pick = null;
                // The search starts at defendRange, so only enemies closer to the owner than that
                // qualify, and each closer visible one replaces the last.
                float best = defendRange;
                // A target already being dealt with is not switched for the first one
                // wandered into the scan, so that it is not abandoned half done while a
                // closer stranger walks towards it.
                if(gunTarget != null && !gunTarget.IsDead() && Vector3.Distance(gunTarget.position, p.position) < defendRange * 1.2f && GunSees(gunTarget, muzzleW, w.range, rb))
                    pick = gunTarget;
                else foreach(var en in world.Entities.list)
                {
                    var z = en as EntityEnemy;
                    if(z == null || z.IsDead()) continue;
                    float d = Vector3.Distance(z.position, p.position);
                    // Distance is taken from the owner, not from the drone, so it defends around
                    // the player.
                    if(d >= best) continue;
                    if(!GunSees(en, muzzleW, w.range, rb)) continue;
                    pick = en;
                    best = d;
                }
                gunTarget = pick;
            }
            // Turning defence off or pointing at a place drops any followed target, even one
            // picked in an earlier scan.
            if(!autoDefend || gunPoint) gunTarget = null;

            // The round for this shot: HEI by default, APDS where HEI would endanger a player.
            Vector3 aim;
            string item = w.item;
            // A pointed place is judged every frame, with no half-second cache as for targets.
            if(gunPoint){
                aim = gunPointAt;
                float safe0 = HeSafe(w.item);
                bool near0 = false;
                foreach(var pl0 in world.Players.list) if(pl0 != null && !pl0.IsDead() && Vector3.Distance(pl0.position, aim) < safe0){ near0 = true; break; }
                int heB = MzTurret.AirCount(null, this, w.item);
                int apB = gunAP.Length > 0 ? MzTurret.AirCount(null, this, gunAP) : 0;
                // With a player near the point, no AP left and HEI in stock, the barrel still
                // follows the point but returns before any shot.
                if(near0 && apB <= 0 && heB > 0){
                    if(Time.time >= gunHoldTold){ gunHoldTold = Time.time + 8f; Tell("holding fire: only HEI rounds left and that point is within " + safe0.ToString("F0") + " m of a player"); }
                    gunHasAim = true; gunAim = aim;
                    return;
                }
                // Near a player the AP round is used; otherwise HEI while any is left, then AP.
                // With neither left the take below fails and the empty message is given.
                item = near0 ? gunAP : (heB > 0 ? w.item : gunAP);
            }
            else if(gunTarget != null && !gunTarget.IsDead()){
                // Take the target where it will be when the round arrives: where it is
                // now, carried on by its own motion for the round's flight time, and the
                // drone's own velocity over that time taken back off. The round is taken
                // as never slower than 100 m/s.
                Vector3 tnow = gunTarget.position + Vector3.up * 1f;
                // Flight time assumes at least 100 m/s: 300 m to a target with a launch speed of
                // 80 gives 3 s.
                float flight = Vector3.Distance(tnow, muzzleW) / Mathf.Max(w.launch, 100f);
                aim = tnow + gunTarget.motion * 20f * flight
                    - (rb != null ? rb.velocity : Vector3.zero) * flight;
                // Whether HEI may be used is judged twice a second: no player within its
                // blast of the target, and enough enemies around it to be worth it.
                if(Time.time >= gunPickAt || gunPickFor != gunTarget.entityId)
                {
                    gunPickAt = Time.time + 0.5f;
                    gunPickFor = gunTarget.entityId;
                    float safe = HeSafe(w.item);
                    gunClose = false;
                    foreach(var pl in world.Players.list)
                        if(pl != null && !pl.IsDead() && Vector3.Distance(pl.position, gunTarget.position) < safe){ gunClose = true; break; }
                    int around = 0;
                    foreach(var en in world.Entities.list)
                    {
                        var z = en as EntityEnemy;
                        if(z != null && !z.IsDead() && (z.position - gunTarget.position).sqrMagnitude <= groupR * groupR) around++;
                    }
                    gunCluster = around >= groupN;
                }
                // HEI needs both a cluster and no player in its blast. A lone enemy is always
                // taken with AP while any AP is left.
                bool heiSafe = gunCluster && !gunClose;
                int heA = MzTurret.AirCount(null, this, w.item);
                int apA = gunAP.Length > 0 ? MzTurret.AirCount(null, this, gunAP) : 0;
                // When HEI is allowed but none is left, AP is used instead.
                if(heiSafe) item = heA > 0 ? w.item : gunAP;
                else if(apA > 0) item = gunAP;
                else {
                    // With a player close to the target and only HEI left, it aims but holds fire
                    // and repeats the warning every eight seconds.
                    if(gunClose && heA > 0){
                        if(Time.time >= gunHoldTold){ gunHoldTold = Time.time + 8f; Tell("holding fire: only HEI rounds left and the target is too close to you. Move at least " + HeSafe(w.item).ToString("F0") + " m from it"); }
                        gunHasAim = true; gunAim = aim;
                        return;
                    }
                    item = w.item; // no 25 mm AP left either: the round and the report say so
                }
            } else { gunTarget = null; return; }

            // Logged once per new target.
            if(gunTarget != null && gunTarget.entityId != gunTargetId){
                gunTargetId = gunTarget.entityId;
                gunShots0 = gunShots;
                Log.Out("[PellavioDrone] " + entityId + ": engaging " + gunTarget.EntityClass.entityClassName + " " + gunTargetId
                    + " at " + Vector3.Distance(muzzleW, gunTarget.position).ToString("F0") + " m, "
                    + Vector3.Distance(p.position, gunTarget.position).ToString("F0") + " m from you, "
                    + (gunCluster ? "cluster" : "single") + (gunClose ? ", close" : "") + ", round " + item);
            }
            gunHasAim = true;
            gunAim = aim;
            // Shots need the barrel settled on the aim, the rate interval passed and a positive
            // rpm.
            if(!GunOnTarget || Time.time < gunNextShot || w.rpm <= 0f) return;
            // A second gate on the actual barrel direction: 4 degrees for a followed target, 2 for
            // a pointed place.
            if(Vector3.Angle(dir0, aim - muzzleW) > (gunTarget != null ? 4f : 2f)) return;
            // At 600 rpm the next shot is 0.1 s later.
            gunNextShot = Time.time + 60f / w.rpm;
            // Takes at least one round per shot, or w.per rounds when that is larger. A failed
            // take pushes the next try 3 s out.
            if(string.IsNullOrEmpty(item) || !MzTurret.AirTake(null, this, item, Mathf.Max(1, w.per))){
                gunNextShot = Time.time + 3f;
                // The empty message is given once until a shot succeeds again.
                if(!gunDry){ gunDry = true; Tell("cannon empty: load 25 mm rounds into its storage on the ground"); }
                return;
            }
            gunDry = false;
            gunShots++;
            if(item == w.item) gunShotsHE++; else gunShotsAP++;
            // The shot goes out in the barrel's direction with Origin taken off the muzzle, not
            // towards the aim point itself.
            MzAirPlanes.DroneShot(this, p.entityId, gunType, muzzleW - Origin.position, dir0, item);
            // Logs the first shot and every 25th.
            if(gunShots == 1 || gunShots % 25 == 0)
                Log.Out("[PellavioDrone] " + entityId + ": cannon shot " + gunShots + " from " + muzzleW.ToString("F0") + " at " + aim.ToString("F0") + " (" + Vector3.Distance(muzzleW, aim).ToString("F0") + " m), barrel off the aim " + Vector3.Angle(dir0, aim - muzzleW).ToString("F1") + " deg");
        }

        /// <summary>
        /// Clamps a position to the rectangle that sits <paramref name="margin"/> off the
        /// map edge all round, where the map is large enough for it.
        /// </summary>
        private static Vector3 EdgeIn(Vector3 p, float margin)
        {
            // Clamps only when the world spans more than four margins on both axes: with a 200 m
            // margin the map must exceed 800 m. Otherwise, or on any exception, the point is
            // returned unchanged.
            Vector3i lo = default(Vector3i), hi = default(Vector3i);
            try
            {
                World w = GameManager.Instance.World;
                if(w != null && w.GetWorldExtent(ref lo, ref hi) && hi.x - lo.x > margin * 4f && hi.z - lo.z > margin * 4f)
                {
                    p.x = Mathf.Clamp(p.x, lo.x + margin, hi.x - margin);
                    p.z = Mathf.Clamp(p.z, lo.z + margin, hi.z - margin);
                }
            }
            catch{}
            return p;
        }

        /// <summary>
        /// True when clamping moves the point less than 0.5 m on both axes, that is, when it
        /// already lies inside the margin.
        /// </summary>
        private static bool EdgeOk(Vector3 p, float margin)
        {
            Vector3 q = EdgeIn(p, margin);
            return Mathf.Abs(q.x - p.x) < 0.5f && Mathf.Abs(q.z - p.z) < 0.5f;
        }

        /// <summary>
        /// What makes the strip unusable for this machine, or empty if it is usable:
        /// checked over a corridor a run-up wide from behind until the way out has cleared.
        /// The drone can be brought where it cannot stand, and it is announced there
        /// rather than discovered halfway down the strip.
        /// </summary>
        public string StripCheck()
        {
            // Tests run in a fixed order: map edge, bodies, the run-up rays, level ground, and
            // finally the climb-out. The first failure is returned as the message.
            Transform tr = PhysicsTransform;
            if(tr == null) return "not ready";
            // Before anything else: a holding point or an initial approach fix
            // that does not fit on the map means the strip is not placeable.
            Vector3 dir0 = Vector3.ProjectOnPlane(tr.forward, Vector3.up);
            Vector3 brg = dir0.normalized;
            Vector3 side0 = Vector3.Cross(Vector3.up, brg);
            Vector3 own0 = tr.position;
            float span = halfSpan;
            Vector3 iaf = position + brg * (runLen + IafOut);
            Vector3 farL = iaf + brg * 300f + side0 * 300f;
            Vector3 farR = iaf + brg * 300f - side0 * 300f;
            // With runLen 80 the fix is 500 m ahead. The far corners lie 800 m ahead and 300 m to
            // each side, and a third point lies 300 m behind; each must be 200 m inside the edge.
            if(!EdgeOk(farL, EdgeKeep) || !EdgeOk(farR, EdgeKeep) || !EdgeOk(position - brg * 300f, EdgeKeep))
                return "too close to the edge of the map: its approach starts " + (runLen + IafOut + 300f).ToString("F0") + " m ahead of it. Place it further in or facing away from the edge";

            // Bodies first, and every entity kind in one pass so that a player in the
            // way is named as such rather than as "something". Everything that stands
            // within the run-up corridor (its width plus the wing margin) on the length
            // it has to roll, or just behind it, is in the way.
            World wd = GameManager.Instance != null ? GameManager.Instance.World : null;
            if(wd != null)
                foreach(Entity en in wd.Entities.list)
                {
                    if(en == null || en == this) continue;
                    if(!(en is EntityAlive || en is EntityVehicle)) continue;
                    if(en.IsDead()) continue;
                    Vector3 d = en.position - position;
                    float along = Vector3.Dot(d, brg);
                    float across = Vector3.Dot(d, side0);
                    // A body counts from 6 m behind to runLen ahead, within halfSpan + 1.5 m to
                    // the side and within 5 m of height.
                    if(along <= -6f || along >= runLen || Mathf.Abs(across) >= span + 1.5f || Mathf.Abs(d.y) >= 5f) continue;
                    // The primary player is named as "you", any other player as "a player", and
                    // other living bodies as "something".
                    string who = en is EntityPlayer ? (en.entityId == (wd.GetPrimaryPlayer() != null ? wd.GetPrimaryPlayer().entityId : -1) ? "you are" : "a player is") : (en is EntityVehicle ? "a vehicle is" : "something is");
                    return who + " in the way of its wings (" + Mathf.Abs(across).ToString("F0") + " m to the " + (across < 0f ? "left" : "right") + ", " + Mathf.Max(0f, along).ToString("F0") + " m ahead): stand at least " + (span + 2f).ToString("F0") + " m to the side or behind it";
                }

            // One ray on the centre line and one at each wing tip. The centre ray starts 5 m
            // ahead, and those 5 m are added back to the reported distance.
            float[] cols = new float[] { 0f, -span, span };
            foreach(float side in cols)
            {
                Vector3 o = own0 + side0 * side + Vector3.up * 1.6f + brg * (side == 0f ? 5f : 0f);
                RaycastHit h;
                if(Hit(o, brg, runLen, out h))
                    return "the run-up is not clear: " + Name(h) + " " + (h.distance + (side == 0f ? 5f : 0f)).ToString("F0") + " m ahead" + (side < 0f ? " (left wing)" : side > 0f ? " (right wing)" : "") + ". It needs " + runLen.ToString("F0") + " m";
            }
            // The ground under the run-up has to be the ground under its own feet and
            // level with it: a slope shows on the roll.
            for(float s = 10f; s <= runLen; s += 10f)
            {
                RaycastHit h;
                // Samples every 10 m out to runLen, casting 8 m down from 3 m above the line
                // through the drone's own height.
                if(!Hit(own0 + brg * s + Vector3.up * 3f, Vector3.down, 8f, out h))
                    return "no ground " + s.ToString("F0") + " m ahead on the run-up";
                // This reduces to 3 minus the hit distance: a hit at 3 m gives 0, and one at 4.6 m
                // gives -1.6 and fails as a 1.6 m drop.
                float rise = own0.y + 3f - h.distance - own0.y;
                if(Mathf.Abs(rise) > 1.5f) return "the run-up is not level: " + (rise > 0f ? "rises " : "drops ") + Mathf.Abs(rise).ToString("F1") + " m at " + s.ToString("F0") + " m";
            }
            // Tilted 4.2 degrees above the level about the right-hand axis; over 300 m the ray
            // rises about 22 m above its start.
            Vector3 climb = Quaternion.AngleAxis(-4.2f, side0) * brg;
            foreach(float side in cols)
            {
                RaycastHit h;
                if(Hit(own0 + brg * runLen + side0 * side + Vector3.up * 2.5f, climb, 300f, out h))
                    return "the way out over the end of the run-up is not clear: " + Name(h) + " " + (runLen + h.distance).ToString("F0") + " m ahead";
            }
            return "";
        }

        /// <summary>
        /// True when a tube of radius <paramref name="radius"/> travelling down the corridor
        /// would hit anything that is not the aircraft itself or a living entity.
        /// </summary>
        private bool Wide(Vector3 from, Vector3 dir, float dist, float radius)
        {
            // A sphere cast that ignores the drone's own rigidbody, its child colliders and
            // anything belonging to a living entity. The first other collider found makes it true.
            if(dist <= 0f) return false;
            RaycastHit[] hs = Physics.SphereCastAll(from, radius, dir, dist, -5, QueryTriggerInteraction.Ignore);
            for(int i = 0; i < hs.Length; i++)
            {
                var c = hs[i].collider;
                if(c == null) continue;
                if(vehicleRB != null && c.attachedRigidbody == vehicleRB) continue;
                if(c.transform.IsChildOf(transform)) continue;
                if(c.GetComponentInParent<EntityAlive>() != null) continue;
                return true;
            }
            return false;
        }

        /// <summary>What is on a ray that is not the aircraft itself, nearest first.</summary>
        private bool Hit(Vector3 from, Vector3 dir, float dist, out RaycastHit best)
        {
            // Keeps the nearest hit that is not the drone's own rigidbody, not a child of it and
            // not part of a living entity.
            best = default(RaycastHit);
            bool found = false;
            foreach(RaycastHit h in Physics.RaycastAll(from, dir, dist, -5, QueryTriggerInteraction.Ignore))
            {
                var c = h.collider;
                if(c == null) continue;
                if(vehicleRB != null && c.attachedRigidbody == vehicleRB) continue;
                if(c.transform.IsChildOf(transform)) continue;
                if(c.GetComponentInParent<EntityAlive>() != null) continue;
                if(!found || h.distance < best.distance){ best = h; found = true; }
            }
            return found;
        }

        private static string Name(RaycastHit h)
        {
            // An entity is named by its localised class name; otherwise the collider's layer
            // decides between "a tree" and a named something.
            var en = h.collider.GetComponentInParent<Entity>();
            if(en != null && en.EntityClass != null) return Localization.Get(en.EntityClass.entityClassName);
            string n = h.collider.gameObject.layer != 23 ? "something (" + h.collider.name + ")" : "a tree";
            return n;
        }

        /// <summary>
        /// Start the engine and lift off from where it stands: the place it is launched
        /// from becomes its stand.
        /// </summary>
        public string Launch(EntityAlive owner)
        {
            // Checks run in order: local control, parked, wheels down, more than 2 % fuel, then
            // the strip. Nothing is changed unless all pass.
            if(isEntityRemote) return "not flown from this machine";
            if(mode != Mode.Parked) return "already flying (" + mode + ")";
            if(GetWheelsOnGround() == 0) return "not standing on its wheels";
            if(FuelShare <= 0.02f) return "no fuel";
            string why = StripCheck();
            if(why.Length > 0) return why;
            ownerId = owner != null ? owner.entityId : -1;
            // The launch point becomes the stand that the landing, the taxi and the state file all
            // refer to.
            home = position;
            homeYaw = YawOf(PhysicsTransform.forward);
            homeSet = true;
            lowFuelTold = dryTold = false;
            goArounds = 0;
            note = "";
            strike = false;
            // The storage underneath the drone is open: what is there is taken onto its
            // rails and fired from there.
            int took = MzAirPlanes.Instance != null ? MzAirPlanes.Instance.DroneLoad(this) : 0;
            if(took > 0) Log.Out("[PellavioDrone] " + entityId + ": " + took + " missile(s) taken from its storage onto the rails");
            IsEngineRunning = true;
            RBActive = true;
            // Set saves the new home and owner along with the mode.
            Set(Mode.TakeOff);
            return "";
        }

        public string Recall()
        {
            if(mode == Mode.Parked) return "on the ground";
            if(mode == Mode.TakeOff)
            {
                // During the take-off roll a recall aborts straight into Rollout.
                Set(Mode.Rollout);
                return "";
            }
            if(mode == Mode.Climb || mode == Mode.Orbit)
            {
                // It lands only near its owner: called together at the stand, back at
                // the stand. A call from far away is refused with the distance.
                EntityAlive own = Owner;
                // Without an owner the distance is 0, so the recall is always accepted.
                float d = own != null ? Vector3.Distance(new Vector3(own.position.x, 0f, own.position.z), new Vector3(home.x, 0f, home.z)) : 0f;
                if(own != null && d > recallRange)
                    return "its stand is " + d.ToString("F0") + " m from you: it lands only when you are within " + recallRange.ToString("F0") + " m of the stand";
                retSide = 0f;   // re-judge the side of the way in from where it is
                Set(Mode.Return);
                return "";
            }
            // Return, Final, Rollout, Taxi, Turn and Dead all give this answer and change nothing.
            return "already coming home";
        }

        /// <summary>
        /// Turns its self-defence on or off, and remembers it with the drone.
        /// </summary>
        public void SetDefend(bool on)
        {
            // Saved at once, because Set runs only on mode changes.
            autoDefend = on;
            StoreSave();
        }

        /// <summary>
        /// An operator's request to fire at a piece of ground, carried out by the gun for
        /// a short moment: restating it every frame keeps it alive for as long as it is
        /// meant to be.
        /// </summary>
        public string Fire(Vector3 worldPoint)
        {
            // Only Orbit and Climb accept fire orders, the modes in which Update deploys the gun.
            if(mode != Mode.Orbit && mode != Mode.Climb)
            {
                return Flying ? "not on station (" + mode + ")" : "on its stand: launch it first (R)";
            }
            if(!GunReady) return "cannon coming down";
            // Lasts 0.35 s, so the caller must repeat it for as long as firing should go on.
            GunAt(worldPoint, 0.35f);
            return "";
        }

        /// <summary>
        /// Orders a missile attack on a place: the drone lines up from its orbit and
        /// releases when the mark lies ahead in range with a clear line to it.
        /// </summary>
        public string Strike(Vector3 worldPoint)
        {
            // Unlike Fire, Climb is refused here; only Orbit flies the strike logic.
            if(mode != Mode.Orbit) return Flying ? "not on station (" + mode + ")" : "on its stand: launch it first (R)";
            // Refused at once when nothing is on its rails.
            MzAirPlanes ap = MzAirPlanes.Instance;
            if(ap == null || ap.DroneLoaded(this) <= 0) return "no missile on its rails: put AGM-114 Hellfire in its storage on the ground";
            if(strike) return "already attacking";
            // The safe distance is the blast radius of the next missile type plus 3 m: a 6 m
            // radius needs 9 m from every living player.
            float radius = MzAirPlanes.BlastRadius(ap.DroneNextType(this));
            foreach(var pl in GameManager.Instance.World.Players.list)
            {
                if(pl != null && !pl.IsDead() && Vector3.Distance(pl.position, worldPoint) < radius + 3f)
                    return "that point is " + Vector3.Distance(pl.position, worldPoint).ToString("F0") + " m from a player: a missile needs " + (radius + 3f).ToString("F0") + " m";
            }
            // From here Auto's Orbit case owns the attack until release, call-off or a mode change
            // clears strike.
            strike = true;
            strikeAt = worldPoint;
            strikeT = 0f;
            strikeOut = false;
            // Reset the line-of-sight gate for this attack.
            losAt = 0f; losBlocked = true; losTold = false;
            return "";
        }

        public int Missiles
        {
            get
            {
                MzAirPlanes ap = MzAirPlanes.Instance;
                return ap != null ? ap.DroneLoaded(this) : 0;
            }
        }

        /// <summary>
        /// Height below it, for the heads-up: the height above the stand when that is
        /// more than the ground reading.
        /// </summary>
        public float HeightNow
        {
            get
            {
                // A ground reading of 20 m at 60 m above the stand gives 60. When the stand height
                // is no more than 2 m above the reading, the reading stands.
                float h = Mathf.Max(0f, aglNow);
                if(homeSet && mode != Mode.Parked && position.y - home.y > h + 2f) h = position.y - home.y;
                return h;
            }
        }

        public Vector3 Home { get { return home; } }

        /// <summary>
        /// Driving and riding are always refused; taking the drone is refused while it is out of
        /// Parked.
        /// </summary>
        public override bool AllowActivationCommand(ReadOnlySpan<char> _commandName, EntityPlayerLocal _playerFocusing)
        {
            string what = _commandName.ToString();
            if(what == "drive" || what == "ride") return false;
            if(what == "take" && Flying) return false;
            return base.AllowActivationCommand(_commandName, _playerFocusing);
        }

        // ----------------------------------------------------- keeping it between loads

        private static void StoreOpen()
        {
            // One file per save directory with one "id=state" line per drone. Lines without a
            // leading integer id are skipped, and a later duplicate id overwrites an earlier one.
            string path = System.IO.Path.Combine(GameIO.GetSaveGameDir(), "PellavioDrones.txt");
            if(dStore != null && path == dStorePath) return;
            dStore = new Dictionary<int, string>();
            dStorePath = path;
            try
            {
                if(System.IO.File.Exists(path))
                    foreach(string line in System.IO.File.ReadAllLines(path))
                    {
                        // The key is everything before the first '=', so the value may itself
                        // contain '='.
                        int eq = line.IndexOf('=');
                        int k;
                        if(eq > 0 && int.TryParse(line.Substring(0, eq), out k)) dStore[k] = line.Substring(eq + 1);
                    }
            }
            catch(Exception e){ Log.Warning("[PellavioDrone] could not read " + path + ": " + e.Message); }
        }

        private void StoreSave()
        {
            // Remote copies never write, and nothing is written before Restore has read the stored
            // line.
            if(isEntityRemote || !restored) return;
            try
            {
                StoreOpen();
                var ci = CultureInfo.InvariantCulture;
                // mode|homeX,homeY,homeZ|homeYaw|ownerId|autoDefend|homeSet
                dStore[entityId] = ((int)mode) + "|" + home.x.ToString("F2", ci) + "," + home.y.ToString("F2", ci) + "," + home.z.ToString("F2", ci)
                    + "|" + homeYaw.ToString("F2", ci) + "|" + ownerId + "|" + (autoDefend ? 1 : 0) + "|" + (homeSet ? 1 : 0);
                var list = new List<string>();
                foreach(var kv in dStore) list.Add(kv.Key + "=" + kv.Value);
                // The whole file is rewritten with every drone in the dictionary, not only this
                // one.
                System.IO.File.WriteAllLines(dStorePath, list.ToArray());
            }
            catch(Exception e){ Log.Warning("[PellavioDrone] could not save its state: " + e.Message); }
        }

        private void Restore()
        {
            // Set first, so a missing or failed record still counts as restored and saving can
            // start.
            restored = true;
            try
            {
                StoreOpen();
                string s;
                if(!dStore.TryGetValue(entityId, out s)) return;
                string[] a = s.Split('|');
                // A record with fewer than six fields leaves every field at its present value.
                if(a.Length < 6) return;
                var ci = CultureInfo.InvariantCulture;
                string[] hp = a[1].Split(',');
                // A field that fails to parse throws; the warning is logged and fields already
                // assigned keep their new values.
                Mode was = (Mode)int.Parse(a[0]);
                home = new Vector3(float.Parse(hp[0], ci), float.Parse(hp[1], ci), float.Parse(hp[2], ci));
                homeYaw = float.Parse(a[2], ci);
                ownerId = int.Parse(a[3]);
                autoDefend = a[4] == "1";
                homeSet = a[5] == "1";
                // Flying when written, and still well above its stand with fuel left: it
                // is given back in the air where it was, circling again. Otherwise it is
                // parked where it is.
                bool was_flying = was == Mode.TakeOff || was == Mode.Climb || was == Mode.Orbit || was == Mode.Return || was == Mode.Final;
                // The drone is put back in the air only when it was in a flying phase, had a
                // stand, is more than 12 m above it, has a rigidbody and more than 1 % fuel.
                if(was_flying && homeSet && position.y - home.y > 12f && vehicleRB != null && FuelShare > 0.01f)
                {
                    Vector3 fw = PhysicsTransform.forward;
                    fw.y = 0f;
                    fw = fw.sqrMagnitude > 0.01f ? fw.normalized : Vector3.forward;
                    // Assigned directly rather than through Set, so nothing is logged or saved and
                    // any strike flag is left as it is.
                    mode = Mode.Orbit;
                    modeT = 0f;
                    IsEngineRunning = true;
                    RBActive = true;
                    // Started at the orbit's target speed along its flat heading, so it does not
                    // begin near stall.
                    vehicleRB.velocity = fw * (1.25f * stallSpeed);
                    gearWantUp = true;
                    // The station is still with the body at this point: StationTick puts
                    // it back at the stand once it sees the drone away.
                    restoredAway = true;
                    Log.Out("[PellavioDrone] " + entityId + ": back in the air at " + position.ToString("F0") + " (it was " + was + "): circling again, stand at " + home.ToString("F0"));
                }
                else
                {
                    // Rollout, Taxi, Turn and Dead records, or any that fail the checks, end up
                    // parked where the body stands.
                    mode = Mode.Parked;
                    IsEngineRunning = false;
                    gearWantUp = false;
                    if(was != Mode.Parked)
                    {
                        Log.Out("[PellavioDrone] " + entityId + ": was " + was + " when it was unloaded: parked at " + position.ToString("F0"));
                        note = "back on its stand (it was in the air when you left)";
                        // Saved so the record now reads Parked; restored is already true at this
                        // point.
                        StoreSave();
                    }
                }
            }
            catch(Exception e){ Log.Warning("[PellavioDrone] could not restore its state: " + e.Message); }
        }

        /// <summary>
        /// Uses the same height rule as HeightNow; m/s times 3.6 gives km/h.
        /// </summary>
        public string Status()
        {
            var rb = vehicleRB;
            float spd = rb != null ? rb.velocity.magnitude : 0f;
            float h = Mathf.Max(0f, aglNow);
            if(homeSet && mode != Mode.Parked && position.y - home.y > h + 2f) h = position.y - home.y;
            return mode + ", fuel " + (FuelShare * 100f).ToString("F0") + " %, height " + h.ToString("F0") + " m, speed " + (spd * 3.6f).ToString("F0") + " km/h" + (NoteNow.Length > 0 ? " (" + NoteNow + ")" : "");
        }

        // ------------------------------------------------------------------ autopilot

        /// <summary>
        /// The autopilot, run each physics tick: flies the mode it is in and hands back
        /// the controls. Returns whether it is flying the machine itself.
        /// </summary>
        protected override bool Auto(out float lev, out float pit, out float rol, out float yaw, out bool brake)
        {
            // Defaults hand back neutral controls with the brake on. The modes that fly set their
            // own values below, and the flight loop clears the brake.
            lev = 0f;
            pit = 0f;
            rol = 0f;
            yaw = 0f;
            brake = true;
            var rb = vehicleRB;
            Transform own = PhysicsTransform;
            // Parked, or missing physics, gives no control and reports whether it should have
            // flown.
            if(mode == Mode.Parked || rb == null || own == null) return mode != Mode.Parked;

            float ft = Time.fixedDeltaTime;
            modeT += ft;

            // The base drag on the horizontal velocity, and the vehicle's air drag on the
            // vertical, are taken back off.
            Vector3 pcv = rb.velocity;
            pcv.x /= 0.98f;
            pcv.z /= 0.98f;
            float dscale = GetVehicle() != null ? GetVehicle().AirDragVelScale : 1f;
            if(dscale > 0.5f) pcv.y /= dscale;
            rb.velocity = pcv;

            RBNoDriverGndTime = 0f;
            RBNoDriverSleepTime = 0f;
            RBActive = true;

            Vector3 v = rb.velocity;
            float spd = v.magnitude;
            // Any wheel down counts as on the ground for the mode checks.
            bool onGround = GetWheelsOnGround() > 0;
            // Body axes: forward (nose) and right (right wing).
            Vector3 f = own.forward;
            Vector3 rgt = own.right;
            Vector3 pos = position;

            float hdg = YawOf(f);
            // Below 6 m/s the course is taken as the nose heading, since the velocity direction is
            // unreliable at low speed.
            float crs = spd > 6f ? YawOf(v) : hdg;
            // Right wing down gives a positive bank: a rgt.y of -0.5 gives +30 degrees.
            float bank = -Mathf.Asin(Mathf.Clamp(rgt.y, -1f, 1f)) * Mathf.Rad2Deg;
            float climbAng = spd > 6f ? Mathf.Asin(Mathf.Clamp(v.y / spd, -1f, 1f)) * Mathf.Rad2Deg : 0f;

            // A negative ground reading is treated as 400 m, that is, far above the ground.
            float agl = aglNow >= 0f ? aglNow : 400f;
            // Away from the approach, the height above the stand counts when it is more
            // than the ground reading.
            if(!onGround && homeSet && mode != Mode.Final && mode != Mode.Dead && pos.y - home.y > agl + 2f) agl = pos.y - home.y;

            var veh = GetVehicle();
            // Read before this tick's burn, so the fuel checks below use the level at the start of
            // the tick.
            float fuel = FuelShare;
            // Fuel is burnt here, at kmPerL kilometres per litre at top speed, scaled by
            // the throttle.
            if(veh != null && IsEngineRunning && kmPerL > 0f)
                veh.AddFuel(-((topSpeed / 1000f) / kmPerL * Mathf.Max(idleThrottle, throttle)) * ft);

            // It only heads home when its owner is near its stand.
            bool nearHome = true;
            EntityAlive own0 = Owner;
            // Without an owner, nearHome stays true and a dry or low tank always leads home.
            if(own0 != null) nearHome = Vector3.Distance(new Vector3(own0.position.x, 0f, own0.position.z), new Vector3(home.x, 0f, home.z)) <= recallRange;

            // The engine stops in any mode, but only Climb and Orbit choose between a glide home
            // and a Dead landing.
            if(fuel <= 0f && IsEngineRunning)
            {
                IsEngineRunning = false;
                if(mode == Mode.Climb || mode == Mode.Orbit)
                {
                    if(!dryTold)
                    {
                        dryTold = true;
                        Tell(nearHome ? "out of fuel, gliding home" : "out of fuel, coming down near you");
                    }
                    Set(nearHome ? Mode.Return : Mode.Dead);
                }
            }
            // Away from the stand the low-fuel warning only advises. The drone keeps circling
            // until the tank is dry and then goes Dead.
            if(!lowFuelTold && fuel < lowFuel && (mode == Mode.Orbit || mode == Mode.Climb))
            {
                lowFuelTold = true;
                if(nearHome){ Tell("fuel low (" + (fuel * 100f).ToString("F0") + " %), coming home"); retSide = 0f; Set(Mode.Return); }
                else Tell("fuel low (" + (fuel * 100f).ToString("F0") + " %): go back to its stand and recall it, or it comes down near you when the tank is dry");
            }

            // The defaults below hold the present heading and height; each mode overrides what it
            // needs.
            float wantHdg = hdg;  // what it steers at
            float wantAlt = pos.y;
            // Every flying mode aims for 1.25 × stallSpeed unless it sets its own speed.
            float tgtSpd = 1.25f * stallSpeed;
            float maxUp = 2f;     // m/s of climb allowed
            float minVs = -4f;
            float bankMax = 30f;  // what holding a level turn takes, no more
            float alongSpd = 0f;  // vertical speed the glide slope asks for
            bool levelOff = true; // flown by the flight loop below
            // Flat unit vector along the launch heading, pointing down the strip away from the
            // stand.
            Vector3 localHome = Dir(homeYaw);

            switch(mode)
            {
                case Mode.TakeOff:
                    levelOff = false;       // not flown by the flight loop
                    lev = 1f;
                    brake = false;          // and its wheel brake is released
                    // A 10 degree error gives 20 degrees of wheel and a rudder input of 1.25,
                    // clamped to 1.
                    float want = Mathf.DeltaAngle(hdg, homeYaw); // held on the heading it was set down at
                    wheelDir = Mathf.Clamp(want * 2f, -25f, 25f);
                    yaw = Mathf.Clamp(want / 8f, -1f, 1f);
                    // Pushes along the flat nose direction, independent of the engine's own
                    // thrust.
                    rb.AddForce(Vector3.ProjectOnPlane(f, Vector3.up).normalized * boost * (onGround ? 1f : 0.35f) * Mathf.Clamp01(throttle * 1.5f), ForceMode.Acceleration);
                    if(spd >= stallSpeed)
                    {
                        pit = 1f;           // full up
                        // The nose angle above the level, read from the model's own forward.
                        float ag = Mathf.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg;
                        // On the ground or just off it the nose is turned towards 11 degrees up.
                        if(onGround || agl < 6f)
                        {
                            Vector3 lr0 = own.InverseTransformDirection(rb.angularVelocity);
                            // At 5 degrees nose up the pitch rate is set to (11 - 5) × 2 = 12,
                            // scaled by Deg, clamped to ±20 before scaling.
                            lr0.x = -Mathf.Clamp((11f - ag) * 2f, -20f, 20f) * Deg;
                            rb.angularVelocity = own.TransformDirection(lr0);
                        }
                    }
                    // Climb needs the wheels off, more than 6 m of height and 1.12 × stallSpeed.
                    if(!onGround && agl > 6f && spd > 1.12f * stallSpeed)
                    {
                        gearWantUp = false;
                        Set(Mode.Climb);
                    }
                    else if(modeT > 45f)
                    {
                        // After 45 s without lift-off the roll is aborted into Rollout, which
                        // taxis back to the stand.
                        Tell("take-off given up (no lift-off in 45 s)");
                        Set(Mode.Rollout);
                    }
                    break;

                case Mode.Climb:
                    // Climbs straight out on the launch heading at a gentle rate with little bank.
                    wantHdg = homeYaw;
                    wantAlt = home.y + 60f;
                    maxUp = 1.8f;
                    bankMax = 10f;
                    if(agl > 12f) gearWantUp = true;        // the gear is let up once there is ground away
                    // Orbit takes over at 15 m above the stand or after 60 s, well before the 60 m
                    // climb target is reached.
                    if(pos.y - home.y > 15f || modeT > 60f) Set(Mode.Orbit);
                    break;

                case Mode.Orbit:
                    // The circle is kept inside its working area, back from the map edge.
                    Vector3 center = EdgeIn(own0 != null && !own0.IsDead() ? own0.position : home, orbitRadius + EdgeKeep);
                    Vector3 rel = pos - center;
                    rel.y = 0f;
                    float dist = rel.magnitude;
                    // The tangent heading plus a correction: at 250 m on a 200 m circle it adds 40
                    // degrees and turns in, and at 100 m it adds -60 and turns out.
                    wantHdg = YawOf(rel) + 90f + Mathf.Clamp((dist - orbitRadius) * 0.8f, -60f, 80f);
                    wantAlt = center.y + orbitAlt;
                    gearWantUp = true;
                    // Within 40 m of the stand's height the bank is held to 15 degrees.
                    bankMax = homeSet && pos.y - home.y < 40f ? 15f : 35f;
                    // With an attack ordered it turns onto the mark and releases once the
                    // mark lies ahead in range with a clear line to it.
                    if(strike)
                    {
                        strikeT += ft;
                        Vector3 to = strikeAt - pos;
                        to.y = 0f;
                        float dStrike = to.magnitude;
                        // Its turning circle at 35 degrees of bank, with a margin: once the
                        // mark is inside the circle on the side it would turn to, or close,
                        // it holds its heading rather than circling the mark.
                        float turnR = spd * spd / (G * Mathf.Tan(35f * Deg)) * 1.15f;
                        // +1 when the mark lies to the right of the nose, -1 when to the left.
                        float turnSide = Mathf.DeltaAngle(hdg, YawOf(to)) >= 0f ? 1f : -1f;
                        Vector3 rgtFlat = rgt;
                        rgtFlat.y = 0f;
                        rgtFlat = rgtFlat.sqrMagnitude > 0.01f ? rgtFlat.normalized : Vector3.right;
                        // Distance from the mark to the centre of the turning circle on the side
                        // it would turn to.
                        Vector3 fromTurn = strikeAt - (pos + rgtFlat * turnSide * turnR);
                        fromTurn.y = 0f;
                        // When the mark is inside that circle with a 10 % margin, or within 90 m,
                        // the drone flies straight on to open the distance instead of circling the
                        // mark.
                        strikeOut = fromTurn.magnitude < turnR * 1.1f || dStrike < 90f;
                        wantHdg = strikeOut ? hdg : YawOf(to);
                        bankMax = 35f;
                        Vector3 toMark = (strikeAt - pos).normalized;
                        // Attack position: 90 to 900 m from the mark, with the mark ahead.
                        bool inPosition = dStrike >= 90f && dStrike < 900f && Vector3.Angle(f, toMark) < 75f;
                        // Sight is checked four times a second, and only while in position.
                        if(inPosition && Time.time >= losAt){
                            losAt = Time.time + 0.25f;
                            // Launch point taken 0.8 m below the body's centre.
                            Vector3 launchAt = own.position - own.up * 0.8f;
                            Vector3 los = strikeAt - Origin.position - launchAt;
                            // The ray stops 4 m short of the mark, so ground at the mark itself
                            // does not block.
                            float llos = los.magnitude - 4f;
                            RaycastHit hlos;
                            // The sphere test starts 6 m out and stops short by 2.6/|dy| clamped
                            // to 6..40 m: a steep 0.5 gives 6 m, a shallow 0.1 gives 26 m.
                            losBlocked = llos > 1f && (Hit(launchAt, los.normalized, llos, out hlos)
                                || Wide(launchAt + los.normalized * 6f, los.normalized, los.magnitude - 6f - Mathf.Clamp(2.6f / Mathf.Max(0.07f, Mathf.Abs(los.normalized.y)), 6f, 40f), 2f));
                            if(losBlocked && !losTold){ losTold = true; Tell("no clear line to the mark: coming round for another side"); }
                        }
                        // The gate: attack position and a clear line.
                        if(inPosition && !losBlocked){
                            // Cleared before release, so each order launches at most one missile,
                            // whether it leaves or not.
                            strike = false;
                            MzAirPlanes ap = MzAirPlanes.Instance;
                            bool away = ap != null && ap.DroneRelease(this, Owner as EntityPlayerLocal, strikeAt, toMark);
                            Tell(away ? "missile away, " + dStrike.ToString("F0") + " m to the mark" : "missile did not leave its rail");
                        } else if(strikeT > 75f){
                            // After 75 s without a release the order is dropped while the drone
                            // keeps circling.
                            strike = false;
                            Tell(losTold ? "attack called off: no clear line to the mark from any side it tried"
                                : "attack called off: could not line up on the mark");
                        }
                    }
                    break;

                case Mode.Return:
                    // Back by the initial approach fix: to a point 300 m beyond it on the
                    // side of the final it is on, so that the way in never crosses the strip.
                    Vector3 inbound = -localHome;
                    // Flat vector to the right of the inbound heading.
                    Vector3 inbR = new Vector3(inbound.z, 0f, -inbound.x);
                    Vector3 iaf = home + localHome * (runLen + IafOut);
                    // The side is chosen once per return, so the leg does not flip sides as the
                    // drone crosses the line.
                    if(retSide == 0f) retSide = Vector3.Dot(pos - iaf, inbR) >= 0f ? 1f : -1f;
                    // With defaults the aim lies 800 m out along the strip and 300 m to the chosen
                    // side.
                    Vector3 toFix = iaf + localHome * 300f + inbR * retSide * 300f - pos;
                    toFix.y = 0f;
                    wantHdg = YawOf(toFix);
                    // 80 m above the stand with the defaults.
                    wantAlt = home.y + IafUp + 30f;
                    gearWantUp = true;
                    // Within 100 m of that point it turns onto the final.
                    if(toFix.magnitude < 100f) Set(Mode.Final);  // on the fix: line up on the way in
                    break;

                case Mode.Final:
                    // Lined up on the strip and brought down the glide slope onto a point
                    // 70 % of the run length out from the stand.
                    Vector3 landHead = -localHome;
                    Vector3 landRel = new Vector3(landHead.z, 0f, -landHead.x);
                    // With runLen 80 the touch-down point is 56 m out from the stand.
                    Vector3 padFar = home + localHome * (runLen * 0.7f);
                    Vector3 farRel = pos - padFar;
                    farRel.y = 0f;
                    // Positive while still short of the touch-down point.
                    float alongF = Vector3.Dot(padFar - pos, landHead);  // "+" while still short of the touch-down point
                    float offF = Vector3.Dot(farRel, landRel);            // sideways off the line
                    // Within 15 m of the line, each metre off gives one degree of correction;
                    // beyond that the gain drops, so 30 m off gives 10.5 degrees.
                    wantHdg = YawOf(landHead) - Mathf.Clamp(offF * (Mathf.Abs(offF) > 15f ? 0.35f : 1f), -70f, 70f);
                    // More bank is allowed more than 300 m out.
                    bankMax = alongF > 300f ? 30f : 22f;
                    // The wanted height follows the slope but is capped at 80 m above the stand.
                    wantAlt = home.y + Mathf.Min(80f, Mathf.Max(0f, alongF) * Mathf.Tan(GlideDeg * Deg) + 0.5f);
                    tgtSpd = 1.2f * stallSpeed;
                    minVs = -5f;
                    // The gear comes down inside 600 m.
                    gearWantUp = alongF > 600f;
                    // On the glide slope it sinks at the slope's own rate.
                    if(Mathf.Max(0f, alongF) * Mathf.Tan(GlideDeg * Deg) + 0.5f < 80f && alongF > 0f)
                        alongSpd = -spd * Mathf.Sin(GlideDeg * Deg);
                    // More than 25 m past the touch-down point and still airborne counts as an
                    // overshoot.
                    if(alongF < -25f && !onGround)
                    {
                        if(goArounds < 3)            // overshot: back to the return leg
                        {
                            goArounds++;
                            Tell("too high over the strip, going round again");
                            retSide = 0f;
                            Set(Mode.Return);
                        }
                        else { Tell("could not land, back to circling"); goArounds = 0; Set(Mode.Orbit); }
                    }
                    else
                    {
                        // Early on the final a large misalignment means it is not lined up:
                        // it goes round on the return leg rather than land beside the strip.
                        if(alongF < 120f && alongF > 30f && agl > 6f && (Mathf.Abs(offF) > 10f || Mathf.Abs(Mathf.DeltaAngle(crs, YawOf(landHead))) > 15f)
                           && IsEngineRunning && goArounds < 3)
                        {
                            // Go-arounds for misalignment happen only between 30 and 120 m short,
                            // above 6 m, with the engine running and fewer than three go-arounds
                            // so far.
                            goArounds++;
                            Tell("going round again");
                            retSide = 0f;
                            Set(Mode.Return);
                        }
                        else {
                            // Height above the stand, used for the idle and brake decisions.
                            float ht = pos.y - home.y;
                            // Close in it slows further, and just above the ground the
                            // throttle is cut.
                            if(alongF < 200f) tgtSpd = 1.15f * stallSpeed;
                            // Below 3 m above the stand the throttle is cut.
                            finalIdle = ht < 3f;
                            // At height the brake is up only when the drone is still
                            // carrying speed past the airspeed the approach asks for.
                            finalBrake = ht >= 8f && spd > tgtSpd + 1.5f;
                            // Below 3 m a target height 4 m below the drone gives a gentle sink of
                            // at most 1 m/s.
                            if(ht < 3f) { alongSpd = 0f; wantAlt = pos.y - 4f; minVs = -1f; }  // the load is on the gear
                            // The sink rate just before touch-down is kept for the log.
                            if(!onGround) lastAirVz = v.y;
                            if(onGround)
                            {
                                Log.Out("[PellavioDrone] " + entityId + ": wheels down "
                                    + Vector3.Dot(pos - home, localHome).ToString("F0") + " m along the strip at "
                                    + spd.ToString("F1") + " m/s, sink " + (-lastAirVz).ToString("F1") + " m/s");
                                // The first wheel contact ends the final.
                                Set(Mode.Rollout);
                            }
                        }
                    }
                    break;

                case Mode.Dead:
                    // Out of fuel away from its stand: it glides down in circles around
                    // its owner and lands near them.
                    EntityAlive own1 = Owner;
                    // Circles the living owner if there is one, otherwise the stand.
                    Vector3 c1 = own1 != null && !own1.IsDead() ? own1.position : home;
                    Vector3 rel1 = pos - c1;
                    rel1.y = 0f;
                    float d1 = rel1.magnitude;
                    float dy1 = pos.y - c1.y;
                    // A point 18 m beside the centre, at right angles to the line from it; when
                    // closer than 1 m it uses localHome instead.
                    Vector3 tgt = c1 + Vector3.Cross(Vector3.up, rel1.sqrMagnitude > 1f ? rel1.normalized : localHome) * 18f;
                    tgtSpd = 1.2f * stallSpeed;
                    minVs = -9f;
                    maxUp = 0f;
                    gearWantUp = dy1 > 30f;
                    // Above 45 m it circles like Orbit and brakes down towards 40 m; climbing is
                    // never allowed.
                    if(dy1 > 45f)
                    {
                        wantHdg = YawOf(rel1) + 90f + Mathf.Clamp((d1 - orbitRadius) * 0.8f, -60f, 80f);
                        wantAlt = c1.y + 40f;
                        deadBrake = true;
                    }
                    else
                    {
                        // Lower down it steers at a point beside its owner and comes down a
                        // 12 degree slope towards it.
                        Vector3 head = tgt - pos;
                        head.y = 0f;
                        float dh = head.magnitude;
                        wantHdg = YawOf(head);
                        bankMax = 25f;
                        // At 100 m from the point the wanted height is 85 × tan 12°, about 18 m.
                        wantAlt = c1.y + Mathf.Max(0f, dh - 15f) * Mathf.Tan(12f * Deg);
                        deadBrake = pos.y > wantAlt + 2f;
                        // Under 3 m the sink is held to 0.8 m/s with the brake released.
                        if(agl < 3f){ wantAlt = pos.y - 3f; minVs = -0.8f; deadBrake = false; }  // just above the ground: set it down gently
                    }
                    // Once down it has no stand to go back to: it rolls out where it is.
                    if(onGround){ homeSet = false; Set(Mode.Rollout); }
                    break;

                case Mode.Rollout:
                    levelOff = false;
                    lev = 0f;
                    gearWantUp = false;
                    // Flat distance to the stand. At 20 m/s the brake comes on within 20²/10 + 6 =
                    // 46 m of it.
                    float rem = Vector3.Distance(new Vector3(pos.x, 0f, pos.z), new Vector3(home.x, 0f, home.z));
                    // Braked when it has no stand, when it would otherwise roll past its
                    // stand, or when it is moving away from it.
                    brake = !homeSet || rem < spd * spd / 10f + 6f || Vector3.Dot(home - pos, v) < 0f;
                    // The angle between nose and track is steered out with the rudder, with the
                    // wheels held straight.
                    float brg = Mathf.DeltaAngle(hdg, crs); // off its own track: steer it back
                    wheelDir = 0f;
                    yaw = Mathf.Clamp(-brg / 10f, -1f, 1f);
                    // Below 3 m/s it taxis back when there is a stand; without one it parks once
                    // nearly stopped.
                    if(spd < 3f)
                    {
                        if(homeSet) Set(Mode.Taxi);
                        else if(spd < 0.3f)
                        {
                            IsEngineRunning = false;
                            Tell("down " + Vector3.Distance(pos, home).ToString("F0") + " m from its stand, fuel " + (FuelShare * 100f).ToString("F0") + " %");
                            Set(Mode.Parked);
                        }
                    }
                    break;

                case Mode.Taxi:
                    levelOff = false;
                    // Steers straight at the stand point with a limit of 30 degrees of wheel.
                    Vector3 back = home - pos;
                    back.y = 0f;
                    float rem2 = back.magnitude;
                    float lineMiss = Mathf.DeltaAngle(hdg, YawOf(back));
                    wheelDir = Mathf.Clamp(lineMiss * 1.5f, -30f, 30f);
                    // Brakes above 5 m/s or within 2.5 m. The throttle is 0.45 below 3.5 m/s and
                    // 0.1 above.
                    brake = spd > 5f || rem2 < 2.5f;
                    lev = brake ? 0f : (spd < 3.5f ? 0.45f : 0.1f);
                    // A dry tank during taxi parks it where it stands.
                    if(!IsEngineRunning && spd < 0.3f)
                    {
                        Tell("stopped " + rem2.ToString("F0") + " m short of its stand (no fuel)");
                        Set(Mode.Parked);
                    }
                    else if(rem2 < 2.5f || modeT > 120f)
                        Set(Mode.Turn);
                    break;

                case Mode.Turn:
                    levelOff = false;
                    lev = 0f;
                    brake = true;
                    float face = Mathf.DeltaAngle(hdg, homeYaw);
                    // Once nearly still, the drone is moved onto the stand point at up to 0.6 m/s
                    // and turned at up to 20 degrees a second.
                    Vector3 rem3 = home - pos;
                    rem3.y = 0f;
                    // Moved onto its own point, so that it stops where it stood.
                    if(spd < 0.5f && rem3.magnitude > 0.05f)
                        rb.MovePosition(rb.position + Vector3.ClampMagnitude(rem3, 0.6f * ft));
                    // And turned on the spot to face the way it stood.
                    if(spd < 0.5f && Mathf.Abs(face) > 0.2f)
                        rb.MoveRotation(Quaternion.AngleAxis(Mathf.Sign(face) * Mathf.Min(Mathf.Abs(face), 20f * ft), Vector3.up) * rb.rotation);
                    // Parks within 0.25 degrees and 0.08 m of the stand, or after 30 s in any
                    // case.
                    if((Mathf.Abs(face) <= 0.25f && rem3.magnitude <= 0.08f) || modeT > 30f)
                    {
                        IsEngineRunning = false;  // off only once it is back where it stands
                        Tell("back on its stand, fuel " + (FuelShare * 100f).ToString("F0") + " %");
                        Set(Mode.Parked);
                    }
                    break;
            }

            // The flight loop: bank towards the wanted heading, pitch towards the wanted
            // climb, and throttle towards the wanted speed.
            if(levelOff)
            {
                // Every flown mode releases the brake here; Dead and Final put back their own
                // choice below.
                brake = false;
                // 10 degrees of heading error asks for 15 degrees of bank, capped at bankMax.
                float wErr = Mathf.Clamp(Mathf.DeltaAngle(crs, wantHdg) * 1.5f, -bankMax, bankMax);
                // Roll input is the bank error over 10: 5 degrees short gives 0.5.
                rol = Mathf.Clamp((wErr - bank) / 10f, -1f, 1f);
                // A coordinated turn's yaw rate is tan(bank) * g / speed.
                if(spd > 10f && yawRate > 0f)
                    yaw = Mathf.Clamp((G * Mathf.Tan(bank * Deg) / spd * Mathf.Rad2Deg) / yawRate, -1f, 1f);
                // 20 m below the wanted height asks for 3 m/s, clamped to maxUp; the glide slope
                // rate is added first.
                float tgtVs = Mathf.Clamp(alongSpd + (wantAlt - pos.y) * 0.15f, minVs, maxUp);
                // The climb angle is limited to asin 0.3, about 17.5 degrees: 2 m/s at 40 m/s
                // gives about 2.9 degrees.
                float wantAng = Mathf.Asin(Mathf.Clamp(tgtVs / Mathf.Max(spd, 10f), -0.3f, 0.3f)) * Mathf.Rad2Deg;
                // Pitch input is the angle error over 5.
                pit = Mathf.Clamp((wantAng - climbAng) / 5f, -1f, 1f);
                // The throttle is 0.6 plus 0.12 per m/s below target, with 0.4 more while
                // climbing.
                if(mode == Mode.Final && finalIdle)
                    lev = 0f;
                else
                    lev = Mathf.Clamp01(0.6f + (tgtSpd - spd) * 0.12f + (tgtVs > 0.5f ? 0.4f : 0f));
                // Close to stall speed and clear of the ground: nose down and full throttle.
                if(spd < 1.08f * stallSpeed && agl > 3f && !(mode == Mode.Final && finalIdle))
                {
                    // Near stall and above 3 m it forces the nose down with full throttle, except
                    // during the idle just before touch-down.
                    pit = Mathf.Min(pit, -0.2f);
                    lev = 1f;
                }
                // No engine left means no thrust.
                if(!IsEngineRunning)
                    lev = 0f;
                // The Dead brake decision set in its case is applied here.
                if(mode == Mode.Dead)
                    brake = deadBrake;
                // Final's flags reset to false in every other mode, so none carries into the next
                // approach.
                if(mode == Mode.Final) brake = finalBrake; else finalIdle = finalBrake = false;
            }

            // Its numbers are written out every two seconds while it is flying.
            if(Time.time >= logNext)
            {
                // Written in every mode Auto flies, including those on the ground.
                logNext = Time.time + 2f;
                Log.Out("[PellavioDrone] " + entityId + " " + mode + " t " + modeT.ToString("F0") + " pos " + pos.ToString("F0")
                    + " agl " + agl.ToString("F0") + " sp " + spd.ToString("F1") + " vz " + v.y.ToString("F1")
                    + " hdg " + hdg.ToString("F0") + " crs " + crs.ToString("F0") + " want " + Mathf.DeltaAngle(0f, wantHdg).ToString("F0")
                    + " bank " + bank.ToString("F0") + " lev " + lev.ToString("F2") + " thr " + throttle.ToString("F2") + " pit " + pit.ToString("F2")
                    + " fuel " + (fuel * 100f).ToString("F1") + " gear " + gearT.ToString("F1")
                    + (mode == Mode.Final || mode == Mode.Return ? " xt " + Vector3.Dot(pos - home, new Vector3(-localHome.z, 0f, localHome.x)).ToString("F0") + " along " + Vector3.Dot(pos - home, localHome).ToString("F0") : "")
                    + " up " + (Mathf.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg).ToString("F0")
                    + " gnd " + (onGround ? 1 : 0) + " home " + Vector3.Distance(new Vector3(pos.x, 0f, pos.z), new Vector3(home.x, 0f, home.z)).ToString("F0"));
            }
            // Every mode but Parked reports that it is flying the machine itself.
            return true;
        }
    }
}
