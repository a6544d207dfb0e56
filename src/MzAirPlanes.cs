/*
 * One MonoBehaviour keeps a Plane record for each armed plane entity. A Scan once a second finds
 * the entities, and each station's load is stored in a text file in the save folder. Update reads
 * pilot and gunner input and runs the load timers, bay doors, line-renderer markers and the
 * turret. Release turns a station into a Bomb entry, and FixedUpdate then moves it by hand, with
 * gravity, drag, thrust and guidance, until it explodes, deals round damage or expires. Shots go
 * to other players as packets and return through Ghost and RemoteGun as visual-only copies, while
 * OnGUI draws the sight, loading bar, aim cross and pod picture from static gunner state that
 * GunnerTick refreshes each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace BriteNor {
    /// <summary>
    /// One component drives every tracked plane. Awake stores it in Instance, and the static entry
    /// points DroneShot and DrawWeaponTable, as well as GunnerTick's coroutine start, reach the
    /// per-plane records and the in-flight list through that reference.
    /// </summary>
    public class MzAirPlanes : MonoBehaviour {
        /// <summary>
        /// Cleared at the top of every Update and set again only by GunnerTick, so it is true just
        /// for frames in which the local player sits in a plane's gunner seat. OnGUI then draws the
        /// gunner sight and skips the pilot overlays.
        /// </summary>
        public static bool GunnerOn;
        /// <summary>
        /// Toggled with H in GunnerTick. It can always be switched off, but it can only be switched
        /// on while MzAirThermal.Ready() reports true.
        /// </summary>
        public static bool Thermal;
        /// <summary>
        /// Index into GViews: 0 is the helmet sight, 1 the seat view and 2 the outside view.
        /// GunnerTick resets it to 0 when the gunner changes plane, and it skips 1 on planes
        /// without a sight position.
        /// </summary>
        public static int GunnerView;
        /// <summary>
        /// Used as the origin of the gunner's aim ray only while GunnerEyeSet is true; otherwise
        /// the model position is used. GunnerTick clears the flag when the gunner moves to another
        /// plane.
        /// </summary>
        public static Vector3 GunnerEye;
        public static bool GunnerEyeSet;
        /// <summary>
        /// The plane the local gunner last occupied. GunnerTick compares against it to detect a new
        /// seat and reset yaw, pitch, view and eye state, and GunnerGui reads its stations.
        /// </summary>
        public static Plane GunnerPlane;
        /// <summary>
        /// World rotation of the gunner's line of sight, rebuilt each gunner frame as the model
        /// rotation times the seat's gun axis times the yaw and pitch offsets.
        /// </summary>
        public static Quaternion GunnerLook = Quaternion.identity;
        /// <summary>
        /// Gunner yaw and pitch offsets from the gun axis, in degrees. They are accumulated from
        /// mouse motion and clamped to plus or minus GYawMax and to GElevMin..GElevMax.
        /// </summary>
        private static float gYaw;
        private static float gPitch;
        /// <summary>
        /// Time before which no new warning tooltip is shown. It is set two seconds ahead whenever
        /// a warning appears, so held fire does not repeat the message every frame.
        /// </summary>
        private static float gNote;
        /// <summary>
        /// Cached ammunition count for the gunner sight. It is refreshed at most every 0.5 s
        /// (gRoundsAt), and on every frame within 0.3 s of a shot (gFiredAt).
        /// </summary>
        private static int gRounds;
        /// <summary>
        /// True when the point the gunner looks at lies more than half a degree outside the gun's
        /// arc, which makes the sight flash LIMITS.
        /// </summary>
        private static bool gLimit;
        /// <summary>
        /// The camera's third-person yaw from the previous gunner frame. NaN means there is no
        /// baseline yet, so the first frame only records it and applies no turn.
        /// </summary>
        private static float gLast3P = float.NaN;
        /// <summary>
        /// Distance in metres to what the gunner's ray hit, or -1 when nothing lies within range;
        /// the sight shows R ---- for the negative value.
        /// </summary>
        private static float gRange = -1f;
        /// <summary>
        /// Both start at -9 so the first comparisons against Time.time already treat a refresh as
        /// due.
        /// </summary>
        private static float gFiredAt = -9f;
        private static float gRoundsAt = -9f;
        /// <summary>
        /// Station forced on Release while GunnerHold fires, and -1 at all other times, when
        /// Release picks the station with NextOf. While set, it also makes Release take its
        /// direction from the turret instead of the camera.
        /// </summary>
        private static int relStation = -1;
        /// <summary>
        /// Gunner traverse limits in degrees: yaw may swing 150 either side of the gun axis, and
        /// pitch runs from 75 down to 45 up.
        /// </summary>
        public const float GYawMax = 150f;
        public const float GElevMin = -75f;
        public const float GElevMax = 45f;
        /// <summary>
        /// Tooltip texts indexed by GunnerView.
        /// </summary>
        private static readonly string[] GViews = new string[] { "Helmet sight (L)", "Seat view (L)", "Outside view (L)" };
        /// <summary>
        /// Set when a grip coroutine starts for the current seating, and cleared by that coroutine
        /// when the player leaves or the gun is gone. This way GunnerTick runs at most one at a
        /// time.
        /// </summary>
        private static bool gripsSet;
        /// <summary>
        /// Grip objects parented under the turret for the hands. The list is static so a later run
        /// can destroy the objects an earlier one left behind.
        /// </summary>
        private static readonly List<GameObject> grips = new List<GameObject>();
        /// <summary>
        /// Gunner sight drawing resources, made on first use. The styles are rebuilt when gStH no
        /// longer matches Screen.height.
        /// </summary>
        private static Texture2D gPx;
        private static GUIStyle gSt;
        private static GUIStyle gStC;
        private static GUIStyle gStR;
        private static int gStH;
        public static MzAirPlanes Instance;

        /// <summary>
        /// Per-plane weapon records keyed by entity id. Scan fills it through Attach and prunes it
        /// when an entity is gone.
        /// </summary>
        private readonly Dictionary<int, Plane> planes = new Dictionary<int, Plane>();
        /// <summary>
        /// Every store, round and ghost in flight. FixedUpdate moves them by hand and removes each
        /// one once it hits, expires or falls out of the world.
        /// </summary>
        private readonly List<Bomb> bombs = new List<Bomb>();
        private int classId = -1;
        /// <summary>
        /// Impact-prediction, laser-spot and aim-cursor markers, one of each per plane, keyed by
        /// entity id and made lazily by MakeMark.
        /// </summary>
        private readonly Dictionary<int, Mark> marks = new Dictionary<int, Mark>();
        private readonly Dictionary<int, Mark> laserMarks = new Dictionary<int, Mark>();
        private readonly Dictionary<int, Mark> aimMarks = new Dictionary<int, Mark>();
        /// <summary>
        /// Drag rate that Predict applies. Marker sets it from the next store's weapon before each
        /// prediction, using 0.02 when the weapon is unknown.
        /// </summary>
        private float dragNow = 0.02f;
        /// <summary>
        /// Saved station loads per entity id; each value is type plus 1000 times rounds. It is null
        /// until the first Scan calls LoadStore, and it is set back to null when the world goes
        /// away so the next world reads its own file.
        /// </summary>
        private Dictionary<int, int[]> store;
        /// <summary>
        /// Path of the store file in the current save folder. It stays null if LoadStore failed
        /// before setting it, and then Save only updates memory.
        /// </summary>
        private string storePath;
        /// <summary>
        /// Time of the next Scan; scans run once per second.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// Open angles of the left and right bay hinges about their local X axes. The opposite
        /// signs swing the two doors in opposite directions.
        /// </summary>
        private const float BayLOpenDeg = -90f;
        private const float BayROpenDeg = 90f;
        /// <summary>
        /// The door value runs from 0 to 1 in this many seconds.
        /// </summary>
        private const float DoorSeconds = 1f;
        /// <summary>
        /// Seconds after a release before the doors begin to close.
        /// </summary>
        private const float CloseAfter = 1.5f;
        private const float LoadMaxSpeed = 2f;
        private static readonly int[] LoadOrder = new int[] { 12, 27 };
        /// <summary>
        /// Default flight life of a store in seconds. It is also the horizon of the impact
        /// prediction.
        /// </summary>
        private const float BombLife = 40f;
        /// <summary>
        /// Cache of entity blast radius per weapon type, filled by BlastRadius.
        /// </summary>
        private static readonly Dictionary<int, float> blastR = new Dictionary<int, float>();

        /// <summary>
        /// Segments in a marker ring. Rings get RingPts+1 points so the last point repeats the
        /// first and closes the circle without using loop.
        /// </summary>
        private const int RingPts = 48;
        private static Material ringMat;
        /// <summary>
        /// Set for the session when no line shader can be found. Every marker and the pilot's aim
        /// cross then stay off.
        /// </summary>
        private static bool markerOff;
        /// <summary>
        /// Viewport height of the pilot's aim point. Viewport Y grows upward, so 0.64 sits 36% of
        /// the screen height from the top, which is where AimGui draws its cross.
        /// </summary>
        public const float AimY = 0.64f;
        /// <summary>
        /// Targeting pod camera and its render texture, created on first use by Pod. podShown is
        /// the plane whose pod picture OnGUI draws this frame.
        /// </summary>
        private Camera podCam;
        private RenderTexture podRt;
        private Plane podShown;
        private static GUIStyle podStyle;
        private static Texture2D podLine;
        /// <summary>
        /// Pod render size in pixels. OnGUI draws the picture at this size times the screen scale
        /// k.
        /// </summary>
        private const int PodW = 448;
        private const int PodH = 288;
        private const float PodView = 70f;
        /// <summary>
        /// Base loading times on the ground and in flight, multiplied in Begin by the weapon's
        /// loadScale.
        /// </summary>
        public const float LoadSeconds = 3f;
        public const float LoadSecondsAir = 8f;
        /// <summary>
        /// Shared materials for motor trails and tracers, made on first use.
        /// </summary>
        private static Material trailMat;
        private static Material tracerMat;
        /// <summary>
        /// One-shot release direction set by DroneRelease. Release consumes it and clears the flag,
        /// so the next release aims normally.
        /// </summary>
        private static bool releaseDirOn;
        private static Vector3 releaseDir;
        /// <summary>
        /// X rotation in degrees given to type 27 shapes built beside the twin bay nubs.
        /// </summary>
        private const float BayTilt = 0.976f;
        /// <summary>
        /// Local offset added to a twin bay nub's position for type 27 shapes.
        /// </summary>
        private static readonly Vector3 Gbu27Offset = new Vector3(0f, -0.0675f, 0.1f);
        /// <summary>
        /// Launcher mesh data keyed by transform instance id. Non-launchers are cached as null too,
        /// so each transform is examined once.
        /// </summary>
        private static readonly Dictionary<int, PodMesh> podMeshes = new Dictionary<int, PodMesh>();
        /// <summary>
        /// Property block reused for every tint in PodPaint.
        /// </summary>
        private static MaterialPropertyBlock podBlock;

        /// <summary>
        /// One row of the weapon table: its label, its count text, whether its square is lit, and
        /// whether it is drawn at half opacity.
        /// </summary>
        private struct WRow {
            public string name;
            public string count;
            public bool on;
            public bool dim;
        }
        private static readonly List<WRow> wRows = new List<WRow>();
        /// <summary>
        /// Per-type reserve counts for one vehicle, valid for 0.5 s. wHaveFor names the vehicle, so
        /// switching planes starts a fresh cache.
        /// </summary>
        private static readonly Dictionary<int, int> wHave = new Dictionary<int, int>();
        private static float wHaveAt = -9f;
        private static int wHaveFor = -1;
        /// <summary>
        /// Weapon table textures and styles, made once. The styles are rebuilt when the table's
        /// font size changes.
        /// </summary>
        private static Texture2D wGreen;
        private static Texture2D wOff;
        private static Texture2D wLine;
        private static GUIStyle wName;
        private static GUIStyle wNameOn;
        private static GUIStyle wCount;
        private static GUIStyle wTitle;

        /// <summary>
        /// Seat indices put the driver at 0, and gunnerSeat must be positive, so the pilot seat
        /// never counts as the gunner's, even when gunnerSeat is unset.
        /// </summary>
        public static bool IsGunnerSeat(EntityVehicle v, int seat) {
            EntityMzPlane plane = v as EntityMzPlane;
            return plane != null && plane.gunnerSeat > 0 && seat == plane.gunnerSeat;
        }

        /// <summary>
        /// Skips three frames, then moves the seat's hand IK targets onto the gun. Each hand goal
        /// that has only a stored position gets a new object under the turret, so the hands follow
        /// the turret's turns. The coroutine then polls every quarter second and removes the grips
        /// once the player leaves the seat.
        /// </summary>
        private static IEnumerator GripsOnGun(Plane p, EntityPlayerLocal player) {
            yield return null;
            yield return null;
            yield return null;
            // Grip objects from any earlier seating are destroyed first because the list is
            // shared.
            foreach (GameObject old in grips) {
                if (old != null)
                    UnityEngine.Object.Destroy(old);
            }
            grips.Clear();
            // Clearing gripsSet lets GunnerTick start the coroutine again on a later frame.
            if (p == null || p.turret == null || player == null || player.AttachedToEntity != p.e) {
                gripsSet = false;
                yield break;
            }
            int seat = p.e.FindAttachSlot(player);
            Vehicle vehicle = p.e.GetVehicle();
            List<IKController.Target> targets = seat >= 0 && vehicle != null ? vehicle.GetIKTargets(seat) : null;
            IKController ik = player.emodel != null ? player.emodel.GetComponentInChildren<IKController>() : null;
            if (targets == null || targets.Count == 0 || ik == null) {
                Log.Out("[PellavioAir] door gun grips: no hand points on " + p.tag);
                yield break;
            }
            // The stored IK positions are local to the rig, and toWorld turns them into world
            // points.
            Matrix4x4 toWorld = ik.transform.localToWorldMatrix;
            // Grip positions are computed against the turret's rest rotation, not its current one.
            // The hands are therefore placed as on a gun at rest and then ride along as it turns.
            Quaternion rest = p.turret.parent.rotation * p.turretRest;
            Vector3 pivot = p.turret.position;
            // Only the X scale is used, and it is kept above zero so the division below stays
            // finite.
            float scale = Mathf.Max(0.0001f, p.turret.lossyScale.x);
            List<IKController.Target> moved = new List<IKController.Target>();
            int count = 0;
            foreach (IKController.Target target in targets) {
                IKController.Target copy = target;
                // Only hand goals without a transform are moved. Feet, other goals, and hands that
                // already follow a transform are passed on unchanged.
                if (target.transform == null && (target.avatarGoal == AvatarIKGoal.LeftHand || target.avatarGoal == AvatarIKGoal.RightHand)) {
                    GameObject grip = new GameObject("MzGrip" + target.avatarGoal.ToString());
                    grip.transform.SetParent(p.turret, false);
                    // The world point minus the pivot, turned back by the rest rotation and
                    // divided by scale, gives the local position under the turret. For example, a
                    // hand 0.4 m right of the pivot with scale 2 lands at local x 0.2 when the
                    // rest rotation is identity.
                    grip.transform.localPosition = Quaternion.Inverse(rest) * (toWorld.MultiplyPoint(target.position) - pivot) / scale;
                    grip.transform.localRotation = Quaternion.Inverse(rest) * (toWorld.rotation * Quaternion.Euler(target.rotation));
                    copy.transform = grip.transform;
                    grips.Add(grip);
                    count++;
                }
                moved.Add(copy);
            }
            // The whole list, moved and untouched targets alike, replaces the player's IK targets.
            // A failure while rebuilding the rig is swallowed.
            player.SetIKTargets(moved);
            try {
                ik.ModifyRig();
            } catch {
            }
            Log.Out("[PellavioAir] door gun grips: " + count + " hand points of " + p.tag + " now ride on the gun");
            // Waits while the player stays in the same slot of the same vehicle.
            while (player != null && p.e != null && player.AttachedToEntity == p.e && p.e.FindAttachSlot(player) == seat)
                yield return new WaitForSeconds(0.25f);
            foreach (GameObject old in grips) {
                if (old != null)
                    UnityEngine.Object.Destroy(old);
            }
            grips.Clear();
            gripsSet = false;
        }

        /// <summary>
        /// True when the plane has a gunner seat and an aimable gun and someone sits in that seat.
        /// An exception from the seat lookup counts as an empty seat.
        /// </summary>
        private static bool CrewGun(Plane p) {
            if (p.gunSeat <= 0 || p.aimStation < 0)
                return false;
            try {
                return p.e.GetAttached(p.gunSeat) != null;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Returns the frame in which the station offsets in p.at are expressed: the parent of the
        /// Body object, else the physics transform, else the entity transform.
        /// </summary>
        private static Transform ModelOf(Plane p) {
            if (p.body != null && p.body.parent != null)
                return p.body.parent;
            return p.e.PhysicsTransform != null ? p.e.PhysicsTransform : p.e.transform;
        }

        /// <summary>
        /// Returns the frame in which turretNow and gunLook are expressed: the turret's parent when
        /// there is a turret, else the same fallbacks as ModelOf.
        /// </summary>
        private static Transform GunFrame(Plane p) {
            if (p.turret != null && p.turret.parent != null)
                return p.turret.parent;
            return p.e.PhysicsTransform != null ? p.e.PhysicsTransform : p.e.transform;
        }

        /// <summary>
        /// Returns the fitted turret's muzzle when the aim station is the turret's, otherwise the
        /// aim station's point in the model frame.
        /// </summary>
        private static Vector3 Muzzle(Plane p) {
            if (p.turret != null && p.aimStation == p.turretStation)
                return p.turret.TransformPoint(p.turretMuzzle);
            return ModelOf(p).TransformPoint(p.at[p.aimStation]);
        }

        /// <summary>
        /// Turns the wanted shot direction so that, once the carrier's motion is added, the shot
        /// still travels along want. side is the carrier velocity across want. Launching with a
        /// cross part of -side and an along part of sqrt(speed² - side²) keeps the launch speed
        /// while cancelling side. Example: speed 100 and side 60 give (80·want - side)/100. There
        /// is no change when speed is under 1, side is under 0.01, or side exceeds 90% of speed.
        /// </summary>
        private static Vector3 OwnMotion(Vector3 want, Vector3 own, float speed) {
            if (speed < 1f)
                return want;
            Vector3 side = own - Vector3.Dot(own, want) * want;
            float sideSpeed = side.magnitude;
            if (sideSpeed < 0.01f || sideSpeed > 0.9f * speed)
                return want;
            return ((Mathf.Sqrt(speed * speed - sideSpeed * sideSpeed) * want - side) / speed).normalized;
        }

        /// <summary>
        /// Returns the seat's gunner cone when it is positive, else the weapon's aimCone.
        /// </summary>
        private static float CrewArc(Plane p, MzAirWeapon w) {
            return p.gunCone > 0f ? p.gunCone : w.aimCone;
        }

        /// <summary>
        /// Keeps d within the arc around the seat's gun axis. A direction outside the arc is
        /// replaced by the axis turned toward d by exactly the arc; with an arc of 60 and d 80°
        /// off, the result is 60° off toward d.
        /// </summary>
        private static Vector3 CrewCone(Plane p, Vector3 d, MzAirWeapon w) {
            Vector3 axis = p.gunAxis * Vector3.forward;
            float arc = CrewArc(p, w);
            if (Vector3.Angle(axis, d) <= arc)
                return d;
            return Vector3.RotateTowards(axis, d, arc * Mathf.Deg2Rad, 0f);
        }

        /// <summary>
        /// Applies the same clamp around the frame's forward axis.
        /// </summary>
        private static Vector3 InCone(Vector3 d, float cone) {
            if (Vector3.Angle(Vector3.forward, d) <= cone)
                return d;
            return Vector3.RotateTowards(Vector3.forward, d, cone * Mathf.Deg2Rad, 0f);
        }

        /// <summary>
        /// Runs each frame while the local player is in a gunner seat. It updates yaw and pitch
        /// from the mouse, handles the view and thermal keys, and finds where the sight points. It
        /// then hands the gun a direction for TurretTick and the network, and fires on left mouse.
        /// </summary>
        private void GunnerTick(Plane p, EntityPlayerLocal player) {
            // Grips are only placed on planes with a turret and a positive gunner cone.
            if (p.turret != null && p.gunCone > 0f && !gripsSet) {
                gripsSet = true;
                Instance.StartCoroutine(GripsOnGun(p, player));
            }
            // A new plane resets the aim to the gun axis and the view to the helmet sight.
            if (GunnerPlane != p) {
                GunnerPlane = p;
                gYaw = gPitch = 0f;
                gLast3P = float.NaN;
                GunnerView = 0;
                GunnerEyeSet = false;
                Log.Out("[PellavioAir] gunner's seat taken on " + p.tag + " " + p.e.entityId + " (seat " + (p.gunSeat + 1) + ")");
            }
            GunnerOn = true;
            bool busy = UiBusy();
            vp_FPCamera cam = player.vp_FPCamera;
            if (cam != null) {
                // Mouse turns are read as the change in the camera's third-person yaw since the
                // last frame, and as its pitch, which is set back to zero every frame. Both are
                // therefore per-frame deltas that steer gYaw and gPitch instead of the camera.
                // Example: gYaw 145 with a 10° turn clamps to 150. The deltas are consumed even
                // while the UI is busy, so turns made then are dropped.
                if (float.IsNaN(gLast3P)) {
                    gLast3P = cam.yaw3P;
                    cam.pitch3P = 0f;
                } else {
                    float dYaw = Mathf.DeltaAngle(gLast3P, cam.yaw3P);
                    float dPitch = cam.pitch3P;
                    gLast3P = cam.yaw3P;
                    cam.pitch3P = 0f;
                    if (!busy) {
                        gYaw = Mathf.Clamp(gYaw + dYaw, -GYawMax, GYawMax);
                        gPitch = Mathf.Clamp(gPitch - dPitch, GElevMin, GElevMax);
                    }
                }
            }
            // L cycles 0, 1, 2. On a plane without a sight position, 1 is skipped, so 0 goes
            // straight to 2.
            if (!busy && MzIn.KeyDown(KeyCode.L, MzKeys.AirView)) {
                GunnerView = (GunnerView + 1) % 3;
                if (GunnerView == 1 && !p.gunSightSet)
                    GunnerView = 2;
                GameManager.ShowTooltip(player, GViews[GunnerView], false, false, 0f);
            }
            if (!busy && MzIn.KeyDown(KeyCode.H, MzKeys.Gunner)) {
                // Thermal can always be turned off, but turning it on needs MzAirThermal.Ready().
                if (!Thermal && !MzAirThermal.Ready()) {
                    GameManager.ShowTooltip(player, p.tag + ": the thermal picture is not available on this computer", false, false, 0f);
                } else {
                    Thermal = !Thermal;
                    GameManager.ShowTooltip(player, Thermal ? "Thermal picture on (H)" : "Thermal picture off (H)", false, false, 0f);
                }
            }
            Transform model = ModelOf(p);
            // The pitch about X is negated, so a positive gPitch raises the line of sight above
            // the gun axis.
            GunnerLook = model.rotation * p.gunAxis * Quaternion.Euler(-gPitch, gYaw, 0f);
            int station = p.aimStation;
            // Without a weapon on the aim station nothing more is done this frame; the view still
            // turns.
            MzAirWeapon w = station >= 0 ? MzAirWeapons.Get(p.slot[station]) : null;
            if (w == null)
                return;
            Vector3 eye = GunnerEyeSet ? GunnerEye : model.position;
            Vector3 look = GunnerLook * Vector3.forward;
            Rigidbody rb = p.e.PhysicsTransform != null ? p.e.PhysicsTransform.GetComponent<Rigidbody>() : null;
            RaycastHit hit;
            // Casts from the eye along the sight up to the weapon range, skipping the plane's own
            // colliders. Hits within 4 m count as no hit, and the aim point then sits at full
            // range along the sight.
            bool hitSome = Cast(eye, look, w.range, rb, out hit) && hit.distance > 4f;
            Vector3 aimAt = hitSome ? hit.point : eye + look * w.range;
            gRange = hitSome ? hit.distance : -1f;
            // The gun is pointed from its muzzle at the sighted point, not parallel to the sight,
            // so the shot converges on what the crosshair covers. The direction is expressed in
            // the gun frame for TurretTick.
            Vector3 local = GunFrame(p).InverseTransformDirection((aimAt - Muzzle(p)).normalized);
            // The angle is measured in the gun frame against the seat's axis. LIMITS shows only
            // once the demand exceeds the arc by more than half a degree.
            gLimit = Vector3.Angle(p.gunAxis * Vector3.forward, local) > CrewArc(p, w) + 0.5f;
            // gunByCrew makes TurretTick clamp this look to the gunner cone. The 0.3 s window
            // keeps the look in force a little past the last gunner frame.
            p.gunLook = local;
            p.gunByCrew = true;
            p.gunLookUntil = Time.time + 0.3f;
            if (!busy && MzIn.Mouse(0))
                GunnerHold(p, player, w, station);
            // Called every frame; GunSend itself limits how often a packet goes out.
            GunSend(p);
        }

        /// <summary>
        /// Fires one gunner shot when the rate allows. The next shot time is 60/rpm ahead, so 600
        /// rpm gives 0.1 s. If no ammunition can be taken, the next try waits 0.6 s.
        /// </summary>
        private void GunnerHold(Plane p, EntityPlayerLocal player, MzAirWeapon w, int s) {
            if (Time.time < p.gunNext || w.rpm <= 0f)
                return;
            EntityMzPlane plane = p.e as EntityMzPlane;
            // On the ground, only weapons marked groundOk fire. The warning shows at most once
            // every two seconds.
            if (plane != null && plane.OnGround && !w.groundOk) {
                if (Time.time > gNote) {
                    gNote = Time.time + 2f;
                    GameManager.ShowTooltip(player, p.tag + ": weapons are safe on the ground", false, false, 0f);
                }
                return;
            }
            p.gunNext = Time.time + 60f / w.rpm;
            // Ammunition is taken, per rounds per shot and at least one, from the aircraft storage
            // or the player's bag before anything is spawned.
            if (!MzTurret.AirTake(player, p.e, w.item, Mathf.Max(1, w.per))) {
                p.gunNext = Time.time + 0.6f;
                GameManager.ShowTooltip(player, p.tag + ": no " + ItemName(w.item) + " in the aircraft's storage or your bag", false, false, 0f);
                return;
            }
            // relStation makes Release use this station and the turret direction. The finally
            // block resets it even when Release throws.
            relStation = s;
            try {
                Release(p, player);
            } finally {
                relStation = -1;
            }
            // gunFired makes the next GunSend go out at once with the fire flag. gFiredAt keeps
            // the sight's round count fresh for 0.3 s.
            p.gunFired = true;
            gFiredAt = Time.time;
        }

        /// <summary>
        /// Shares the gun direction with other players, sending at most every 0.1 s. When nothing
        /// was fired and the direction moved less than half a degree, it waits until one second
        /// after the last send, because gunSendAt is the last send time plus 0.1. A still gun is
        /// therefore resent once a second.
        /// </summary>
        private void GunSend(Plane p) {
            if (Time.time < p.gunSendAt)
                return;
            // turretNow is the slewed gun direction, not the wanted look, so others see the gun
            // where it actually points.
            Vector3 dir = p.turretNow * Vector3.forward;
            if (!p.gunFired && Vector3.Angle(dir, p.gunSent) < 0.5f && Time.time < p.gunSendAt + 0.9f)
                return;
            p.gunSendAt = Time.time + 0.1f;
            p.gunSent = dir;
            bool fired = p.gunFired;
            p.gunFired = false;
            NetPackageMzAirGun.Send(p.e.entityId, dir, fired);
        }

        /// <summary>
        /// Applies another player's gun packet. The direction is held for 3 s without the cone
        /// clamp, and a fire flag keeps GhostGun firing for 0.25 s. The shooter sends every 0.1 s
        /// while firing, so steady fire keeps that window open. Packets for unknown planes, or
        /// planes without an aim station, are dropped.
        /// </summary>
        public void RemoteGun(int vehId, Vector3 dir, bool fire) {
            Plane p;
            if (!planes.TryGetValue(vehId, out p) || p.aimStation < 0)
                return;
            p.gunLook = dir;
            p.gunByCrew = false;
            p.gunLookUntil = Time.time + 3f;
            if (fire)
                p.gunFireUntil = Time.time + 0.25f;
        }

        /// <summary>
        /// Shows another player's gunfire on this client. While the remote fire window is open, it
        /// spawns visual rounds at the weapon's rate from the muzzle along the current turret
        /// direction. These rounds are marked ghost, so they vanish on impact without damage.
        /// </summary>
        private void GhostGun(Plane p) {
            if (Time.time >= p.gunFireUntil || Time.time < p.gunNext || p.aimStation < 0)
                return;
            MzAirWeapon w = MzAirWeapons.Get(p.slot[p.aimStation]);
            if (w == null || w.rpm <= 0f)
                return;
            p.gunNext = Time.time + 60f / w.rpm;
            Transform root = p.e.PhysicsTransform != null ? p.e.PhysicsTransform : p.e.transform;
            Rigidbody rb = root.GetComponent<Rigidbody>();
            Vector3 from = Muzzle(p);
            Vector3 dir = GunFrame(p).TransformDirection(p.turretNow * Vector3.forward);
            GameObject shape = w.ShotShape();
            // The direction is compensated for the carrier's motion, the same way as real aimed
            // shots.
            if (rb != null)
                dir = OwnMotion(dir, rb.GetPointVelocity(from), w.launch);
            GameObject go;
            // A tracer is preferred. A weapon with neither a tracer nor a shot shape shows
            // nothing, although the rate timer has already advanced.
            if (w.tracer)
                go = Tracer();
            else if (shape != null)
                go = UnityEngine.Object.Instantiate(shape);
            else
                return;
            go.transform.position = from;
            go.transform.rotation = Quaternion.LookRotation(dir);
            go.name = "PellavioAirWeaponGhost";
            go.SetActive(true);
            MzAirFx.Track(go.transform);
            // owner -1 and ghost true mean FixedUpdate removes the round on impact without damage
            // or an explosion.
            bombs.Add(new Bomb {
                go = go,
                v = (rb != null ? rb.GetPointVelocity(from) : Vector3.zero) + dir * w.launch,
                owner = -1,
                planeRb = rb,
                type = p.slot[p.aimStation],
                ghost = true,
                round = true,
                dir0 = dir
            });
            if (w.snd.Length > 0)
                MzAirSnd.Shot(root, w.snd, true);
        }

        /// <summary>
        /// Draws a filled rectangle with the white pixel, tinted by the current GUI.color.
        /// </summary>
        private static void GLine(float x, float y, float w, float h) {
            GUI.DrawTexture(new Rect(x, y, w, h), gPx);
        }

        /// <summary>
        /// Draws an outline of thickness t as four filled strips.
        /// </summary>
        private static void GBox(float x, float y, float w, float h, float t) {
            GLine(x, y, w, t);
            GLine(x, y + h - t, w, t);
            GLine(x, y, t, h);
            GLine(x + w - t, y, t, h);
        }

        /// <summary>
        /// Draws the gunner sight: a fixed crosshair, a bracket where the gun actually points, and
        /// a heading tape with the look marker. It also draws a traverse box showing the gun's
        /// place in its arc, and text for range, weapon, rounds, angles and view mode. Nothing is
        /// drawn while a modal window is open or the HUD is off.
        /// </summary>
        private void GunnerGui() {
            Plane p = GunnerPlane;
            if (!GunnerOn || p == null || p.aimStation < 0)
                return;
            EntityPlayerLocal player = GameManager.Instance.World != null ? GameManager.Instance.World.GetPrimaryPlayer() : null;
            if (player == null)
                return;
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(player);
            if (ui != null && ui.windowManager != null) {
                if (ui.windowManager.IsModalWindowOpen() || !ui.windowManager.IsHUDEnabled())
                    return;
            }
            Camera cam = player.playerCamera != null ? player.playerCamera : Camera.main;
            if (cam == null)
                return;
            MzAirWeapon w = MzAirWeapons.Get(p.slot[p.aimStation]);
            if (w == null)
                return;
            if (gPx == null) {
                gPx = new Texture2D(1, 1);
                gPx.SetPixel(0, 0, Color.white);
                gPx.Apply();
            }
            // Scale against a 1080-line screen: 1080 gives 1 and 2160 gives 2, clamped to
            // 0.6..2.5. Line thickness is twice that, rounded and at least 2 px.
            float k = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2.5f);
            float t = Mathf.Max(2f, Mathf.Round(2f * k));
            // Styles are rebuilt when the screen height changes, since the font size follows k.
            if (gSt == null || gStH != Screen.height) {
                gStH = Screen.height;
                gSt = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(17f * k), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                gSt.normal.textColor = Color.white;
                gStC = new GUIStyle(gSt) { alignment = TextAnchor.MiddleCenter };
                gStR = new GUIStyle(gSt) { alignment = TextAnchor.MiddleRight };
            }
            Color green = new Color(0.36f, 1f, 0.46f, 0.92f);
            Color faint = new Color(0.36f, 1f, 0.46f, 0.55f);
            GUI.color = green;
            float cx = Screen.width * 0.5f;
            float cy = Screen.height * 0.5f;
            float arm = 34f * k;
            float gap = 10f * k;
            // Fixed crosshair at screen centre: four arms of 34·k px, leaving a 10·k px gap.
            GLine(cx - gap - arm, cy - t * 0.5f, arm, t);
            GLine(cx + gap, cy - t * 0.5f, arm, t);
            GLine(cx - t * 0.5f, cy - gap - arm, t, arm);
            GLine(cx - t * 0.5f, cy + gap, t, arm);
            // The bracket marks the point at the sighted range along the turret's present
            // direction. While the turret is still slewing, or is held at its limit, the bracket
            // sits apart from the crosshair. With no range it uses the weapon range, at most 600
            // m.
            Vector3 gunDir = GunFrame(p).TransformDirection(p.turretNow * Vector3.forward);
            float dist = gRange > 0f ? gRange : Mathf.Min(w.range, 600f);
            Vector3 sp = cam.WorldToScreenPoint(Muzzle(p) + gunDir * dist);
            // Drawn only when the point is in front of the camera. GUI Y runs downward, so screen
            // Y is flipped.
            if (sp.z > 0f) {
                float bx = sp.x;
                float by = Screen.height - sp.y;
                float half = 13f * k;
                float leg = 6f * k;
                GLine(bx - half, by - half, leg, t);
                GLine(bx + half - leg, by - half, leg, t);
                GLine(bx - half, by + half - t, leg, t);
                GLine(bx + half - leg, by + half - t, leg, t);
                GLine(bx - half, by - half, t, leg);
                GLine(bx - half, by + half - leg, t, leg);
                GLine(bx + half - t, by - half, t, leg);
                GLine(bx + half - t, by + half - leg, t, leg);
                GLine(bx - 1.5f * k, by - 1.5f * k, 3f * k, 3f * k);
            }
            // Heading tape across ±30° of the gun axis heading, at 9·k px per degree, with a tick
            // every 10°. Example: heading 95 starts at tick 7 (70°) and ends at tick 12 (120°).
            float heading = Mathf.Repeat((ModelOf(p).rotation * p.gunAxis).eulerAngles.y, 360f);
            float lookHeading = Mathf.Repeat(GunnerLook.eulerAngles.y, 360f);
            float tapeY = Screen.height * 0.085f;
            float perDeg = 9f * k;
            float span = 30f;
            for (int tick = Mathf.CeilToInt((heading - span) / 10f); tick * 10f <= heading + span; tick++) {
                float tx = cx + (tick * 10f - heading) * perDeg;
                // Wraps negative ticks: tick -1 gives -10 % 360 = -10, and adding 360 gives 350.
                int deg = (tick * 10 % 360 + 360) % 360;
                // Every 30° is a major tick. It gets a cardinal letter at 0, 90, 180 and 270, and
                // tens of degrees otherwise, so 120 reads 12.
                bool major = deg % 30 == 0;
                GLine(tx - t * 0.5f, tapeY, t, (major ? 12f : 7f) * k);
                if (major) {
                    string label;
                    switch (deg) {
                        case 0:
                            label = "N";
                            break;
                        case 90:
                            label = "E";
                            break;
                        case 180:
                            label = "S";
                            break;
                        case 270:
                            label = "W";
                            break;
                        default:
                            label = (deg / 10).ToString("00");
                            break;
                    }
                    GUI.Label(new Rect(tx - 40f * k, tapeY - 26f * k, 80f * k, 24f * k), label, gStC);
                }
            }
            GLine(cx - t * 0.5f, tapeY + 14f * k, t, 12f * k);
            // The look marker sits at the look heading's offset from the gun axis heading, pinned
            // at the tape ends beyond ±30°.
            float off = Mathf.Clamp(Mathf.DeltaAngle(heading, lookHeading), -span, span);
            float mx = cx + off * perDeg;
            GLine(mx - 5f * k, tapeY + 30f * k, 10f * k, t);
            GLine(mx - t * 0.5f, tapeY + 24f * k, t, 6f * k);
            GUI.Label(new Rect(cx - 60f * k, tapeY + 34f * k, 120f * k, 24f * k), Mathf.RoundToInt(heading).ToString("000"), gStC);
            float arc = CrewArc(p, w);
            // The traverse box is twice the arc (capped at 120°) times 1.15·k px wide, and half
            // that high. Example: an arc of 60 at k 1 gives 138 by 69 px.
            float boxW = 2f * Mathf.Min(arc, 120f) * 1.15f * k;
            float boxH = boxW * 0.5f;
            float boxX = cx - boxW * 0.5f;
            float boxY = Screen.height * 0.7f;
            GBox(boxX, boxY, boxW, boxH, t);
            // Yaw and pitch are both scaled by the arc and clamped to -1..1, so the small gate
            // stops at the box edge.
            float ax = Mathf.Clamp(gYaw / arc, -1f, 1f);
            float ay = Mathf.Clamp(gPitch / arc, -1f, 1f);
            float gw = 16f * k;
            float gh = 11f * k;
            // Gate centre: X moves right for positive yaw. Y is subtracted because GUI Y runs
            // down, so positive pitch moves the gate up.
            GBox(cx + ax * (boxW * 0.5f - gw * 0.5f) - gw * 0.5f, boxY + boxH * 0.5f - ay * (boxH * 0.5f - gh * 0.5f) - gh * 0.5f, gw, gh, t);
            GUI.color = faint;
            GLine(cx - t * 0.5f, boxY + boxH * 0.5f - 4f * k, t, 8f * k);
            GLine(cx - 4f * k, boxY + boxH * 0.5f - t * 0.5f, 8f * k, t);
            GUI.color = green;
            // Blinks on for 0.3 s of each 0.5 s.
            if (gLimit && Mathf.Repeat(Time.time, 0.5f) < 0.3f)
                GUI.Label(new Rect(cx - 100f * k, boxY - 28f * k, 200f * k, 24f * k), "LIMITS", gStC);
            // The count queries the storage and bag, so it is refreshed at most twice a second,
            // but on every frame for 0.3 s after a shot.
            if (Time.time >= gRoundsAt || Time.time - gFiredAt < 0.3f) {
                gRoundsAt = Time.time + 0.5f;
                gRounds = MzTurret.AirCount(player, p.e, w.item);
            }
            int rounds = gRounds;
            // Range is rounded to 10 m, so 437 m shows R 440 M.
            GUI.Label(new Rect(cx - 330f * k, cy + 96f * k, 220f * k, 26f * k), gRange > 0f ? "R " + (Mathf.RoundToInt(gRange / 10f) * 10) + " M" : "R ----", gSt);
            GUI.Label(new Rect(cx + 110f * k, cy + 96f * k, 220f * k, 26f * k), w.name.ToUpperInvariant(), gStR);
            GUI.Label(new Rect(cx + 110f * k, cy + 122f * k, 220f * k, 26f * k), "RDS " + rounds.ToString("0000"), gStR);
            // Azimuth is shown as L or R with three digits, and elevation with a sign and two
            // digits, for example AZ R045  EL -12.
            GUI.Label(new Rect(cx - 330f * k, cy + 122f * k, 220f * k, 26f * k), "AZ " + (gYaw >= 0f ? "R" : "L") + Mathf.Abs(Mathf.RoundToInt(gYaw)).ToString("000") + "  EL " + (gPitch >= 0f ? "+" : "-") + Mathf.Abs(Mathf.RoundToInt(gPitch)).ToString("00"), gSt);
            // Status line: FLIR WHT or DAY, then SEAT on the seat view or when the plane has no
            // sight position, OUTSIDE on the outside view, and NO ROUNDS when the count is zero.
            GUI.Label(new Rect(cx - 160f * k, boxY + boxH + 6f * k, 320f * k, 24f * k), (Thermal ? "FLIR WHT" : "DAY") + (GunnerView == 2 ? "   OUTSIDE" : GunnerView == 1 || !p.gunSightSet ? "   SEAT" : "") + (rounds <= 0 ? "   NO ROUNDS" : ""), gStC);
            GUI.color = Color.white;
        }

        public static string ItemOf(int type) {
            return MzAirWeapons.ItemOf(type);
        }

        public static string NameOf(int type) {
            return MzAirWeapons.NameOf(type);
        }

        private void Awake() {
            Instance = this;
        }

        /// <summary>
        /// Per-frame driver. Without a world it drops every record and marker. Otherwise it scans
        /// once a second, then for each plane runs seat input, loading, door motion, markers,
        /// lamps, the turret and ghost gunfire, and finally shows or hides the pod camera.
        /// </summary>
        private void Update() {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            // Cleared before the loop so GunnerGui draws only when GunnerTick ran this frame.
            GunnerOn = false;
            if (world == null) {
                // Leaving a world empties the records and the store, so the next world starts from
                // its own file.
                if (planes.Count > 0) {
                    planes.Clear();
                    GunnerPlane = null;
                }
                store = null;
                ClearBombs();
                foreach (Mark m in marks.Values) {
                    if (m.go != null)
                        UnityEngine.Object.Destroy(m.go);
                }
                marks.Clear();
                foreach (Mark m in aimMarks.Values) {
                    if (m.go != null)
                        UnityEngine.Object.Destroy(m.go);
                }
                aimMarks.Clear();
                Pod(null, false);
                return;
            }
            if (Time.time >= nextScan) {
                nextScan = Time.time + 1f;
                Scan(world);
            }
            EntityPlayerLocal player = world.GetPrimaryPlayer();
            MzAirHaze.Tick(player != null ? player.AttachedToEntity as EntityMzPlane : null);
            Plane podPlane = null;
            foreach (Plane p in planes.Values) {
                // Planes without stations have nothing to do here.
                if (p.e == null || p.slot.Length == 0)
                    continue;
                // The pilot is the main attached entity. The gunner is a passenger in the slot
                // matching gunSeat.
                bool pilot = player != null && p.e.AttachedMainEntity == player;
                bool gunner = !pilot && player != null && p.gunSeat > 0 && player.AttachedToEntity == p.e && p.e.FindAttachSlot(player) == p.gunSeat;
                if (gunner && !player.IsDead())
                    GunnerTick(p, player);
                if (pilot && !UiBusy()) {
                    // The first frame of a press goes to OnKey and later held frames go to Hold,
                    // so bombs drop once per press while guns keep firing.
                    if (MzIn.FireDown())
                        OnKey(p, player);
                    else if (MzIn.Fire())
                        Hold(p, player);
                    if (MzIn.KeyDown(KeyCode.R, MzKeys.Load))
                        StartLoad(p, player);
                    if (MzIn.KeyDown(KeyCode.LeftAlt, MzKeys.Weapon))
                        PickType(p, player);
                    if (MzIn.MouseDown(1))
                        Lase(p, player);
                }
                // A laser left on by DroneRelease lapses once nobody flies the plane and the 20 s
                // remote window has passed.
                if (!pilot && p.lased && p.e.AttachedMainEntity == null && Time.time > p.remoteUntil)
                    p.lased = false;
                // Passing null when the local player is not the pilot cancels a load in progress.
                LoadTick(p, pilot ? player : null);
                // A pending drop is released once the doors are fully open, or at once on a plane
                // without doors.
                if (p.dropPending && (p.door >= 0.999f || !p.HasDoors))
                    Release(p, player);
                if (!p.dropPending && p.door > 0f && Time.time >= p.closeAt)
                    p.doorTarget = 0f;
                // door moves linearly toward its target at 1/DoorSeconds per second, and open
                // eases it with smoothstep. door 0.25 gives 0.156 and 0.5 gives 0.5, so the swing
                // starts and ends slowly.
                p.door = Mathf.MoveTowards(p.door, p.doorTarget, Time.deltaTime / DoorSeconds);
                float open = p.door * p.door * (3f - 2f * p.door);
                if (p.HasDoors) {
                    // Door angles are applied on top of the hinge rotations captured in Attach.
                    p.bayL.localRotation = p.bayL0 * Quaternion.AngleAxis(BayLOpenDeg * open, Vector3.right);
                    p.bayR.localRotation = p.bayR0 * Quaternion.AngleAxis(BayROpenDeg * open, Vector3.right);
                    if (p.bayL2 != null)
                        p.bayL2.localRotation = p.bayL20 * Quaternion.AngleAxis(BayLOpenDeg * open, Vector3.right);
                    if (p.bayR2 != null)
                        p.bayR2.localRotation = p.bayR20 * Quaternion.AngleAxis(BayROpenDeg * open, Vector3.right);
                }
                // The impact marker needs a pilot and a store aboard, the laser marker needs a
                // lased spot, and the aim cursor applies only when no spot is lased.
                Marker(p, pilot && p.Loaded > 0 && !UiBusy());
                LaserMark(p, pilot && p.lased);
                AimCursor(p, pilot && !p.lased && !UiBusy());
                if (pilot && p.lased)
                    podPlane = p;
                if (p.lights != null)
                    p.lights.Tick();
                // Runs for every plane, so turrets on planes flown by others also follow their
                // received direction.
                TurretTick(p, pilot);
                // On the local gunner's plane the shots are real ones from GunnerHold, so ghost
                // fire is skipped.
                if (!gunner)
                    GhostGun(p);
            }
            // There is only one pod picture; with several qualifying planes, the last one in the
            // loop is shown.
            Pod(podPlane, podPlane != null && !UiBusy());
            MzAirSnd.GunTick();
        }

        /// <summary>
        /// Returns the entity blast radius from the item's explosion data, at least 3 m, or 20 m
        /// when the item class is missing. The result is cached per type.
        /// </summary>
        public static float BlastRadius(int type) {
            float r;
            if (blastR.TryGetValue(type, out r))
                return r;
            ItemClass ic = ItemClass.GetItemClass(ItemOf(type), false);
            r = ic != null ? Mathf.Max(3f, new ExplosionData(ic.Properties, ic.Effects).EntityRadius) : 20f;
            blastR[type] = r;
            return r;
        }

        /// <summary>
        /// Shows the predicted impact point of the next store: a 3 m aim ring, a ring of the blast
        /// radius and a cross. It is hidden below 8 m/s and recomputed at most every other frame,
        /// because each prediction traces a long trajectory.
        /// </summary>
        private void Marker(Plane p, bool want) {
            Mark mark;
            marks.TryGetValue(p.e.entityId, out mark);
            Rigidbody rb = p.e.PhysicsTransform != null ? p.e.PhysicsTransform.GetComponent<Rigidbody>() : null;
            if (want && (rb == null || rb.velocity.magnitude < 8f))
                want = false;
            if (!want) {
                if (mark != null && mark.go != null && mark.go.activeSelf)
                    mark.go.SetActive(false);
                return;
            }
            if (markerOff)
                return;
            if (mark == null || mark.go == null) {
                mark = MakeMark(new Color(1f, 0.25f, 0.1f, 0.95f), new Color(1f, 0.6f, 0.1f, 0.55f));
                if (mark == null)
                    return;
                marks[p.e.entityId] = mark;
            }
            if (Time.frameCount - mark.frame < 2)
                return;
            mark.frame = Time.frameCount;
            int station = p.Next;
            Transform vis = station >= 0 ? p.Vis(station) : null;
            MzAirWeapon w = station >= 0 ? MzAirWeapons.Get(p.slot[station]) : null;
            dragNow = w != null ? w.drag : 0.02f;
            // The remaining door travel, (1 - door) seconds at one second per full swing, is
            // passed as the wait before release; door 0.4 adds 0.6 s.
            mark.has = vis != null && station >= 0 && Predict(vis.position, rb, (1f - p.door) * DoorSeconds, out mark.at);
            if (!mark.has) {
                if (mark.go.activeSelf)
                    mark.go.SetActive(false);
                return;
            }
            if (!mark.go.activeSelf)
                mark.go.SetActive(true);
            Camera cam = Camera.main;
            // Line width grows with camera distance: 200 m gives 0.8, clamped to 0.15..3.
            float width = Mathf.Clamp((cam != null ? Vector3.Distance(cam.transform.position, mark.at) : 100f) * 0.004f, 0.15f, 3f);
            Ring(mark.aim, mark.at, 3f, width * 1.4f, rb);
            Ring(mark.blast, mark.at, BlastRadius(p.slot[station]), width, rb);
            Line(mark.cross1, mark.at + Vector3.left * 1.5f, mark.at + Vector3.right * 1.5f, width, rb);
            Line(mark.cross2, mark.at + Vector3.back * 1.5f, mark.at + Vector3.forward * 1.5f, width, rb);
        }

        /// <summary>
        /// Marks the lased spot with rings of 4 m and 1.2 m and a 12 m cross. The spot is stored in
        /// world coordinates, so subtracting Origin.position gives its scene position.
        /// </summary>
        private void LaserMark(Plane p, bool want) {
            Mark mark;
            laserMarks.TryGetValue(p.e.entityId, out mark);
            if (!want || markerOff) {
                if (mark != null && mark.go != null && mark.go.activeSelf)
                    mark.go.SetActive(false);
                return;
            }
            if (mark == null || mark.go == null) {
                mark = MakeMark(new Color(0.2f, 1f, 0.3f, 0.95f), new Color(0.2f, 1f, 0.3f, 0.5f));
                if (mark == null)
                    return;
                laserMarks[p.e.entityId] = mark;
            }
            if (!mark.go.activeSelf)
                mark.go.SetActive(true);
            if (Time.frameCount - mark.frame < 2)
                return;
            mark.frame = Time.frameCount;
            Rigidbody rb = p.e.PhysicsTransform != null ? p.e.PhysicsTransform.GetComponent<Rigidbody>() : null;
            Vector3 spot = p.laseWorld - Origin.position;
            Camera cam = Camera.main;
            float width = Mathf.Clamp((cam != null ? Vector3.Distance(cam.transform.position, spot) : 100f) * 0.004f, 0.15f, 3f);
            Ring(mark.aim, spot, 4f, width * 1.4f, rb);
            Ring(mark.blast, spot, 1.2f, width, rb);
            Line(mark.cross1, spot + Vector3.left * 6f, spot + Vector3.right * 6f, width, rb);
            Line(mark.cross2, spot + Vector3.back * 6f, spot + Vector3.forward * 6f, width, rb);
        }

        /// <summary>
        /// Points the gun. A recent look from the gunner or another player takes priority.
        /// Otherwise the pilot aims it with the view when no gunner is seated and the seat has no
        /// cone of its own. With neither, the gun returns toward its axis.
        /// </summary>
        private void TurretTick(Plane p, bool pilot) {
            if (p.aimStation < 0)
                return;
            Vector3 axis = p.gunCone > 0f ? p.gunAxis * Vector3.forward : Vector3.forward;
            MzAirWeapon w = MzAirWeapons.Get(p.slot[p.aimStation]);
            Camera cam = Camera.main;
            Vector3 want = axis;
            if (w != null && Time.time < p.gunLookUntil) {
                // Looks from the local gunner are clamped to the gunner cone; remote looks are
                // used as received.
                want = p.gunByCrew ? CrewCone(p, p.gunLook, w) : p.gunLook;
            } else if (pilot && w != null && cam != null && !UiBusy() && !CrewGun(p) && p.gunCone <= 0f) {
                Ray ray = AimRay(cam);
                // The pilot's gun aims at the point 600 m along the aim ray, as seen from the
                // turret pivot (or the muzzle). The direction is clamped to aimCone around the gun
                // frame's forward axis.
                want = InCone(GunFrame(p).InverseTransformDirection((ray.origin + ray.direction * 600f - (p.turret != null ? p.turret.position : Muzzle(p))).normalized), w.aimCone);
                p.gunLook = want;
                p.gunByCrew = false;
                // The pilot's aim is shared too, so others see the gun turn.
                GunSend(p);
            }
            // Slews at 120° per second, so a 60° swing takes half a second.
            p.turretNow = Quaternion.RotateTowards(p.turretNow, Quaternion.LookRotation(want, Vector3.up), 120f * Time.deltaTime);
            if (p.turret != null)
                p.turret.localRotation = p.turretNow * Quaternion.Inverse(Quaternion.LookRotation(axis, Vector3.up)) * p.turretRest;
        }

        /// <summary>
        /// Returns the ray through the pilot's aim point, at AimY of the viewport height rather
        /// than the screen centre.
        /// </summary>
        public static Ray AimRay(Camera cam) {
            return cam.ViewportPointToRay(new Vector3(0.5f, AimY, 0f));
        }

        /// <summary>
        /// Draws a white diagonal cross where the pilot's aim ray meets geometry or terrain within
        /// 4 km. Size and width grow with distance, so 500 m gives size 10 and width 2. The cross
        /// is hidden on the ground.
        /// </summary>
        private void AimCursor(Plane p, bool want) {
            Mark mark;
            aimMarks.TryGetValue(p.e.entityId, out mark);
            EntityMzPlane plane = p.e as EntityMzPlane;
            Camera cam = Camera.main;
            if (want && (plane != null && plane.OnGround || cam == null || markerOff))
                want = false;
            if (!want) {
                if (mark != null && mark.go != null && mark.go.activeSelf)
                    mark.go.SetActive(false);
                return;
            }
            if (mark == null || mark.go == null) {
                mark = MakeMark(new Color(1f, 1f, 1f, 0.95f), new Color(1f, 1f, 1f, 0.5f));
                if (mark == null)
                    return;
                aimMarks[p.e.entityId] = mark;
                // This marker uses only the two cross lines, so its rings are switched off once
                // when it is made.
                mark.aim.enabled = false;
                mark.blast.enabled = false;
            }
            if (Time.frameCount - mark.frame < 2)
                return;
            mark.frame = Time.frameCount;
            Rigidbody rb = p.e.PhysicsTransform != null ? p.e.PhysicsTransform.GetComponent<Rigidbody>() : null;
            RaycastHit hit;
            Vector3 at;
            float dist;
            Ray ray = AimRay(cam);
            // Colliders are tried first; when none is hit, the terrain march is tried over the
            // same 4 km.
            if (Cast(ray.origin, ray.direction, 4000f, rb, out hit)) {
                at = hit.point;
                dist = hit.distance;
            } else if (!MzAirGround.March(ray.origin, ray.direction, 4000f, out at, out dist)) {
                if (mark.go.activeSelf)
                    mark.go.SetActive(false);
                return;
            }
            if (!mark.go.activeSelf)
                mark.go.SetActive(true);
            float width = Mathf.Clamp(dist * 0.004f, 0.15f, 3f);
            float size = Mathf.Clamp(dist * 0.02f, 3f, 30f);
            // The cross arms run along the two horizontal diagonals, each reaching size metres
            // from the centre.
            Vector3 d1 = new Vector3(0.7071f, 0f, 0.7071f) * size;
            Vector3 d2 = new Vector3(0.7071f, 0f, -0.7071f) * size;
            Line(mark.cross1, at - d1, at + d1, width, rb);
            Line(mark.cross2, at - d2, at + d2, width, rb);
        }

        /// <summary>
        /// Integrates a dropped store the way FixedUpdate does (gravity, then drag, then position)
        /// at the fixed time step for BombLife seconds. The start is the release point shifted by
        /// the plane's motion during wait, and the starting velocity is the plane's velocity at
        /// that point. At dt 0.02 that is 2000 steps.
        /// </summary>
        private bool Predict(Vector3 bombPos, Rigidbody plane, float wait, out Vector3 hitAt) {
            hitAt = Vector3.zero;
            float dt = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 0.02f;
            Vector3 v = plane.GetPointVelocity(bombPos);
            Vector3 pos = bombPos + plane.velocity * wait;
            Vector3 last = pos;
            int sub = 0;
            int steps = Mathf.CeilToInt(BombLife / dt);
            for (int i = 0; i < steps; i++) {
                v += Physics.gravity * dt;
                v *= 1f - dragNow * dt;
                pos += v * dt;
                // The chord covered by eight steps is raycast at once, so a full 40 s at dt 0.02
                // takes about 250 casts; the last step is always checked.
                if (++sub >= 8 || i >= steps - 1) {
                    sub = 0;
                    Vector3 seg = pos - last;
                    float len = seg.magnitude;
                    RaycastHit hit;
                    // The extra 0.3 m covers the end of the chord, and the plane's own colliders
                    // are skipped.
                    if (len > 0f && Cast(last, seg / len, len + 0.3f, plane, out hit)) {
                        hitAt = hit.point;
                        return true;
                    }
                    float ground;
                    // With no collider hit, the path counts as landing once the point is more than
                    // half a metre below the surface height, and the impact is placed on the
                    // surface.
                    if (MzAirGround.Surface(pos, out ground) && pos.y < ground - 0.5f) {
                        hitAt = new Vector3(pos.x, ground, pos.z);
                        return true;
                    }
                    last = pos;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the first of three built-in shaders and makes the shared line material from it.
        /// When none is available, markers are switched off for the session and null is returned.
        /// </summary>
        public static Material LineMat() {
            if (ringMat == null && !markerOff) {
                Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (shader == null) {
                    markerOff = true;
                    Log.Warning("[PellavioAir] markers off: no line shader found");
                    return null;
                }
                Log.Out("[PellavioAir] marker shader: " + shader.name);
                ringMat = new Material(shader);
                // Blending, culling and depth settings are set through the shader's properties.
                ringMat.SetInt("_SrcBlend", 5);
                ringMat.SetInt("_DstBlend", 10);
                ringMat.SetInt("_Cull", 0);
                ringMat.SetInt("_ZWrite", 0);
                ringMat.SetInt("_ZTest", 4);
                ringMat.renderQueue = 3100;
            }
            return ringMat;
        }

        /// <summary>
        /// A marker is one parent object that survives scene loads. It holds ring lines for aim and
        /// blast and two straight lines for the cross, and is null when no material exists.
        /// </summary>
        private static Mark MakeMark(Color c1, Color c2) {
            if (LineMat() == null)
                return null;
            Mark mark = new Mark { go = new GameObject("PellavioF117Marker") };
            UnityEngine.Object.DontDestroyOnLoad(mark.go);
            mark.aim = Lr(mark.go, "Aim", c1, RingPts + 1);
            mark.blast = Lr(mark.go, "Blast", c2, RingPts + 1);
            mark.cross1 = Lr(mark.go, "X1", c1, 2);
            mark.cross2 = Lr(mark.go, "X2", c1, 2);
            return mark;
        }

        /// <summary>
        /// Each line is a world-space LineRenderer with the shared material, a single colour, no
        /// shadows and rounded caps.
        /// </summary>
        public static LineRenderer Lr(GameObject parent, string name, Color c, int n) {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = LineMat();
            lr.useWorldSpace = true;
            lr.positionCount = n;
            lr.loop = false;
            lr.startColor = c;
            lr.endColor = c;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 2;
            return lr;
        }

        /// <summary>
        /// Drops a point onto the first collider between 30 m above it and 50 m below it, then
        /// lifts it 0.3 m. If nothing is hit, the point only gets the lift.
        /// </summary>
        private static Vector3 Ground(Vector3 q, Rigidbody plane) {
            RaycastHit hit;
            if (Cast(q + Vector3.up * 30f, Vector3.down, 80f, plane, out hit))
                return hit.point + Vector3.up * 0.3f;
            return q + Vector3.up * 0.3f;
        }

        /// <summary>
        /// Places RingPts+1 points around the centre, each dropped onto the ground, so the ring
        /// follows the terrain. Point 0 and the last point share angle 0 and 2π.
        /// </summary>
        private static void Ring(LineRenderer l, Vector3 c, float r, float w, Rigidbody plane) {
            l.startWidth = w;
            l.endWidth = w;
            for (int i = 0; i <= RingPts; i++) {
                float ang = i * Mathf.PI * 2f / RingPts;
                l.SetPosition(i, Ground(c + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r), plane));
            }
        }

        private static void Line(LineRenderer l, Vector3 a, Vector3 b, float w, Rigidbody plane) {
            l.startWidth = w;
            l.endWidth = w;
            l.SetPosition(0, Ground(a, plane));
            l.SetPosition(1, Ground(b, plane));
        }

        /// <summary>
        /// True when there is no UI, text input is active, or a modal window is open, passed
        /// through MzIn.Busy.
        /// </summary>
        public static bool UiBusy() {
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            return MzIn.Busy(ui == null || ui.windowManager == null || ui.windowManager.IsInputActive() || ui.windowManager.IsModalWindowOpen());
        }

        /// <summary>
        /// Handles the pilot's first fire press. It checks, in order, that no load is running, that
        /// the picked weapon is loaded, that anything is loaded, that ground safety allows firing,
        /// and that no drop is waiting. A weapon with a fire rate goes to Hold. Anything else asks
        /// for a drop and opens the doors, and Update releases it once they are open.
        /// </summary>
        private void OnKey(Plane p, EntityPlayerLocal player) {
            if (p.loading)
                return;
            // NextOf can return a station of another type when the plane has only one type, so the
            // slot is also checked against the pick.
            if (p.NextOf(p.pick) < 0 || p.slot[p.NextOf(p.pick)] != p.pick) {
                GameManager.ShowTooltip(player, p.tag + ": no " + NameOf(p.pick) + " loaded. R loads it (3 s each on the ground, 8 s in flight)" + (p.types.Length > 1 ? "; Left Alt picks the weapon" : ""), false, false, 0f);
                return;
            }
            if (p.Loaded <= 0) {
                GameManager.ShowTooltip(player, p.tag + ": nothing loaded. R loads (3 s each on the ground, 8 s in flight)" + (p.types.Length > 1 ? "; Left Alt picks the weapon" : ""), false, false, 0f);
                return;
            }
            EntityMzPlane plane = p.e as EntityMzPlane;
            int station = p.NextOf(p.pick);
            MzAirWeapon w = station >= 0 ? MzAirWeapons.Get(p.slot[station]) : null;
            if (plane != null && plane.OnGround && (w == null || !w.groundOk)) {
                GameManager.ShowTooltip(player, p.tag + ": weapons are safe on the ground", false, false, 0f);
                return;
            }
            if (p.dropPending)
                return;
            int next = p.NextOf(p.pick);
            MzAirWeapon nextWeapon = next >= 0 ? MzAirWeapons.Get(p.slot[next]) : null;
            if (nextWeapon != null && nextWeapon.rpm > 0f) {
                Hold(p, player);
                return;
            }
            p.dropPending = true;
            if (p.HasDoors)
                p.doorTarget = 1f;
        }

        /// <summary>
        /// Right click toggles the pod laser: it turns off when on, and otherwise stores the aim
        /// ray's hit within 4 km as the spot. Example: a hit 2350 m away shows 2.4 km.
        /// </summary>
        private void Lase(Plane p, EntityPlayerLocal player) {
            if (p.lased) {
                p.lased = false;
                GameManager.ShowTooltip(player, p.tag + ": laser off", false, false, 0f);
                return;
            }
            Camera cam = Camera.main;
            if (cam == null)
                return;
            Rigidbody rb = p.e.PhysicsTransform != null ? p.e.PhysicsTransform.GetComponent<Rigidbody>() : null;
            RaycastHit hit;
            Vector3 at;
            float dist;
            Ray ray = AimRay(cam);
            if (Cast(ray.origin, ray.direction, 4000f, rb, out hit)) {
                at = hit.point;
                dist = hit.distance;
            } else if (!MzAirGround.March(ray.origin, ray.direction, 4000f, out at, out dist)) {
                GameManager.ShowTooltip(player, p.tag + ": nothing to lase there (within 4 km)", false, false, 0f);
                return;
            }
            p.lased = true;
            // The spot is stored with Origin.position added, so it stays in place when the scene
            // origin moves.
            p.laseWorld = at + Origin.position;
            GameManager.ShowTooltip(player, p.tag + ": target lased " + (dist / 1000f).ToString("0.0") + " km (right click clears)", false, false, 0f);
        }

        /// <summary>
        /// Drives the targeting pod camera. The camera is made once by copying the main camera, and
        /// renders into a 448 by 288 texture at a lower depth than the main camera. Each frame it
        /// sits 1.8 m up and 7 m ahead in the body frame and looks at the lased spot.
        /// </summary>
        private void Pod(Plane p, bool show) {
            podShown = show ? p : null;
            if (!show) {
                if (podCam != null && podCam.enabled)
                    podCam.enabled = false;
                return;
            }
            Camera main = Camera.main;
            if (main == null) {
                podShown = null;
                return;
            }
            if (podCam == null) {
                podRt = new RenderTexture(PodW, PodH, 24);
                podRt.name = "PellavioF117Pod";
                GameObject go = new GameObject("PellavioF117PodCam");
                UnityEngine.Object.DontDestroyOnLoad(go);
                podCam = go.AddComponent<Camera>();
                podCam.CopyFrom(main);
                podCam.targetTexture = podRt;
                podCam.depth = main.depth - 5f;
                podCam.nearClipPlane = 1f;
                podCam.farClipPlane = 6000f;
                podCam.useOcclusionCulling = false;
                Log.Out("[PellavioAir] targeting pod camera made (culling mask " + main.cullingMask + ")");
            }
            // The culling mask is copied every frame, so the pod shows the same layers as the main
            // camera.
            podCam.cullingMask = main.cullingMask;
            Vector3 eye = p.body != null ? p.body.TransformPoint(new Vector3(0f, 1.8f, 7f)) : p.e.transform.position;
            Vector3 to = p.laseWorld - Origin.position - eye;
            float dist = to.magnitude;
            // Within 1 m of the spot there is no usable look direction, so the picture is hidden.
            if (dist < 1f) {
                podShown = null;
                podCam.enabled = false;
                return;
            }
            podCam.transform.position = eye;
            podCam.transform.rotation = Quaternion.LookRotation(to / dist, Vector3.up);
            // Field of view is set to span 70 m at the spot: 2·atan(35/dist). At 1000 m that is
            // about 4°, clamped to 0.4..50°.
            podCam.fieldOfView = Mathf.Clamp(2f * Mathf.Atan(35f / dist) * Mathf.Rad2Deg, 0.4f, 50f);
            podCam.enabled = true;
        }

        /// <summary>
        /// Draws the pilot's small aim cross at 36% of the screen height from the top, matching
        /// AimY. It shows in flight when no spot is lased.
        /// </summary>
        private void AimGui() {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            if (player == null || UiBusy() || markerOff)
                return;
            foreach (Plane p in planes.Values) {
                if (p.e == null || p.e.AttachedMainEntity != player)
                    continue;
                EntityMzPlane plane = p.e as EntityMzPlane;
                // Returns rather than continuing, so the first plane the player flies decides.
                if (p.lased || plane != null && plane.OnGround)
                    return;
                float k = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2f);
                float cx = Screen.width * 0.5f;
                float cy = Screen.height * 0.36f;
                float gap = 7f * k;
                float arm = 16f * k;
                float t = Mathf.Max(2f, 2f * k);
                GUI.DrawTexture(new Rect(cx - gap - arm, cy - t * 0.5f, arm, t), podLine);
                GUI.DrawTexture(new Rect(cx + gap, cy - t * 0.5f, arm, t), podLine);
                GUI.DrawTexture(new Rect(cx - t * 0.5f, cy - gap - arm, t, arm), podLine);
                GUI.DrawTexture(new Rect(cx - t * 0.5f, cy + gap, t, arm), podLine);
                GUI.DrawTexture(new Rect(cx - t * 0.5f, cy - t * 0.5f, t, t), podLine);
                return;
            }
        }

        /// <summary>
        /// Draws a loading progress bar for the plane the player flies. done is the elapsed share:
        /// an 8 s load with 2 s left gives 0.75. The label counts the station being filled as
        /// Loaded + 1 of all stations.
        /// </summary>
        private void LoadGui() {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            if (player == null || UiBusy())
                return;
            foreach (Plane p in planes.Values) {
                if (!p.loading || p.e == null || p.e.AttachedMainEntity != player)
                    continue;
                float k = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2f);
                float w = 360f * k;
                float h = 8f * k;
                float x = (Screen.width - w) * 0.5f;
                float y = Screen.height * 0.8f;
                float left = Mathf.Max(0f, p.loadEnd - Time.time);
                float done = 1f - Mathf.Clamp01(left / Mathf.Max(0.1f, p.loadTime));
                GUIStyle style = new GUIStyle(podStyle) { alignment = TextAnchor.MiddleCenter };
                GUI.Label(new Rect(x, y - 28f * k, w, 26f * k), "LOADING " + NameOf(p.loadType) + " (" + (p.Loaded + 1) + " of " + p.slot.Length + ")   " + left.ToString("0.0") + " s", style);
                GUI.DrawTexture(new Rect(x, y, w, 1f), podLine);
                GUI.DrawTexture(new Rect(x, y + h, w, 1f), podLine);
                GUI.DrawTexture(new Rect(x, y, 1f, h), podLine);
                GUI.DrawTexture(new Rect(x + w, y, 1f, h + 1f), podLine);
                GUI.DrawTexture(new Rect(x + 2f, y + 2f, (w - 4f) * done, h - 3f), podLine);
                return;
            }
        }

        /// <summary>
        /// Draws only in the Repaint pass. In gunner mode only the sight is drawn. Otherwise it
        /// draws the loading bar, the aim cross and, when shown, the pod picture with its
        /// crosshair, frame, range and load text.
        /// </summary>
        private void OnGUI() {
            if (Event.current.type != EventType.Repaint)
                return;
            // podStyle and podLine are made together on the first repaint, before LoadGui and
            // AimGui use them.
            if (podStyle == null) {
                podStyle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(12, Screen.height / 70) };
                podStyle.normal.textColor = new Color(0.4f, 1f, 0.5f, 1f);
                podLine = new Texture2D(1, 1);
                podLine.SetPixel(0, 0, new Color(0.4f, 1f, 0.5f, 0.9f));
                podLine.Apply();
            }
            if (GunnerOn) {
                GunnerGui();
                return;
            }
            LoadGui();
            AimGui();
            Plane p = podShown;
            if (p == null || podRt == null)
                return;
            float k = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2f);
            float w = PodW * k;
            float h = PodH * k;
            // The picture sits 16 px from the right edge, with its lower edge 14% of the screen
            // height above the bottom.
            Rect r = new Rect(Screen.width - w - 16f, Screen.height - h - Screen.height * 0.14f, w, h);
            GUI.DrawTexture(r, podRt, ScaleMode.StretchToFill, false);
            float cx = r.center.x;
            float cy = r.center.y;
            float gap = 8f * k;
            float arm = 30f * k;
            GUI.DrawTexture(new Rect(cx - gap - arm, cy - 1f, arm, 2f), podLine);
            GUI.DrawTexture(new Rect(cx + gap, cy - 1f, arm, 2f), podLine);
            GUI.DrawTexture(new Rect(cx - 1f, cy - gap - arm, 2f, arm), podLine);
            GUI.DrawTexture(new Rect(cx - 1f, cy + gap, 2f, arm), podLine);
            GUI.DrawTexture(new Rect(r.x, r.y, w, 2f), podLine);
            GUI.DrawTexture(new Rect(r.x, r.yMax - 2f, w, 2f), podLine);
            GUI.DrawTexture(new Rect(r.x, r.y, 2f, h), podLine);
            GUI.DrawTexture(new Rect(r.xMax - 2f, r.y, 2f, h), podLine);
            float range = podCam != null ? Vector3.Distance(podCam.transform.position, p.laseWorld - Origin.position) : 0f;
            string load = p.Loaded == 0 ? "nothing loaded (R loads)" : p.LoadText();
            GUI.Label(new Rect(r.x + 8f, r.y + 4f, w - 16f, 30f * k), "POD  LASE  RNG " + (range / 1000f).ToString("0.00") + " km   " + load, podStyle);
        }

        /// <summary>
        /// Returns the count of the item in the player's bag, the player's inventory and the
        /// vehicle's storage together.
        /// </summary>
        private static int Have(Plane p, EntityPlayerLocal player, ItemValue iv) {
            return player.bag.GetItemCount(iv, -1, -1, true) + player.inventory.GetItemCount(iv, false, -1, -1, true) + (p.e.bag != null ? p.e.bag.GetItemCount(iv, -1, -1, true) : 0);
        }

        /// <summary>
        /// Finds a free station that fits the picked type and checks that at least one item exists.
        /// A missing item class logs a warning and counts as none.
        /// </summary>
        private static bool NextLoad(Plane p, EntityPlayerLocal player, out int slot) {
            slot = p.FreeFor(p.pick);
            if (slot < 0)
                return false;
            ItemValue iv = ItemClass.GetItem(ItemOf(p.pick), false);
            if (iv == null || iv.IsEmpty()) {
                Log.Warning("[PellavioAir] item " + ItemOf(p.pick) + " not found");
                return false;
            }
            return Have(p, player, iv) > 0;
        }

        private static string ItemName(string item) {
            try {
                ItemClass ic = ItemClass.GetItemClass(item, true);
                if (ic != null)
                    return ic.GetLocalizedItemName();
            } catch {
            }
            return item;
        }

        /// <summary>
        /// Steps to the next weapon type. When a gunner holds the aimed gun, aimed weapons are
        /// skipped; if every type is aimed, a full loop leaves the pick unchanged. A pick that is
        /// not in the list starts from the first type. The reserve cache is reset so the table
        /// updates at once.
        /// </summary>
        private void PickType(Plane p, EntityPlayerLocal player) {
            if (p.types.Length == 0)
                return;
            int i = Array.IndexOf(p.types, p.pick);
            bool crew = CrewGun(p);
            for (int n = 0; n < p.types.Length; n++) {
                i = (i + 1) % p.types.Length;
                MzAirWeapon w = MzAirWeapons.Get(p.types[i]);
                if (!crew || w == null || !w.aim)
                    break;
            }
            p.pick = p.types[i];
            wHaveAt = -9f;
        }

        /// <summary>
        /// Handles the pilot's R key. Guns draw from storage and are not loaded this way. A free
        /// fitting station and an item must both exist before Begin starts the timer.
        /// </summary>
        private void StartLoad(Plane p, EntityPlayerLocal player) {
            if (p.loading || p.dropPending)
                return;
            MzAirWeapon w = MzAirWeapons.Get(p.pick);
            if (w != null && w.gun) {
                GameManager.ShowTooltip(player, p.tag + ": the " + w.name + " feeds from the aircraft's storage: put " + ItemName(w.item) + " in it", false, false, 0f);
                return;
            }
            if (p.FreeFor(p.pick) < 0) {
                GameManager.ShowTooltip(player, p.tag + ": no free station for " + NameOf(p.pick) + " (" + p.LoadText() + ")", false, false, 0f);
                return;
            }
            int slot;
            if (!NextLoad(p, player, out slot)) {
                GameManager.ShowTooltip(player, p.tag + ": no " + NameOf(p.pick) + " on you or in the aircraft's storage" + (p.types.Length > 1 ? " (Left Alt picks another weapon)" : ""), false, false, 0f);
                return;
            }
            Begin(p, slot);
        }

        /// <summary>
        /// Starts one load timer: 3 s on the ground or 8 s in flight, times the weapon's loadScale,
        /// so 1.5 in flight gives 12 s. On the ground the doors open and stay open until 0.4 s
        /// after the load ends.
        /// </summary>
        private void Begin(Plane p, int slot) {
            EntityMzPlane plane = p.e as EntityMzPlane;
            bool inAir = plane != null && !plane.OnGround;
            MzAirWeapon w = MzAirWeapons.Get(p.pick);
            p.loadTime = (inAir ? LoadSecondsAir : LoadSeconds) * (w != null ? w.loadScale : 1f);
            p.loading = true;
            p.loadSlot = slot;
            p.loadType = p.pick;
            p.loadEnd = Time.time + p.loadTime;
            p.loadSound = false;
            if (!inAir && p.HasDoors) {
                p.doorTarget = 1f;
                p.closeAt = p.loadEnd + 0.4f;
            }
        }

        /// <summary>
        /// Runs the load timer. The item is only taken when the timer ends: from the player's bag,
        /// then the inventory, then the vehicle storage, which is then flagged modified. The
        /// station gets the type and its perLoad rounds and the store is saved. The next load then
        /// starts by itself while more items and free stations remain.
        /// </summary>
        private void LoadTick(Plane p, EntityPlayerLocal player) {
            if (!p.loading)
                return;
            // The pilot leaving (a null player) stops the load and lets the doors close at once.
            if (player == null) {
                p.loading = false;
                p.closeAt = Time.time;
                MzAirSnd.LoadStop();
                return;
            }
            // While loading, the close time keeps moving past the load end, unless a drop is
            // pending.
            if (p.doorTarget > 0f && !p.dropPending)
                p.closeAt = p.loadEnd + 0.4f;
            // The loading sound starts with three seconds left, or at once for shorter loads.
            if (!p.loadSound && p.loadEnd - Time.time <= 3f) {
                p.loadSound = true;
                MzAirSnd.LoadSound(p.e.transform);
            }
            if (Time.time < p.loadEnd)
                return;
            p.loading = false;
            ItemValue iv = ItemClass.GetItem(ItemOf(p.loadType), false);
            int taken = player.bag.DecItem(iv, 1, false, null);
            if (taken <= 0)
                taken = player.inventory.DecItem(iv, 1, false, null);
            if (taken <= 0 && p.e.bag != null) {
                taken = p.e.bag.DecItem(iv, 1, false, null);
                if (taken > 0)
                    p.e.SetBagModified();
            }
            // If the item was used elsewhere during the timer, the station stays empty and no
            // further load starts.
            if (taken <= 0) {
                GameManager.ShowTooltip(player, p.tag + ": the " + NameOf(p.loadType) + " is no longer there", false, false, 0f);
                return;
            }
            p.slot[p.loadSlot] = p.loadType;
            // Loading clears any emptied launcher kept on the station, so ShowBombs shows the new
            // store.
            if (p.loadSlot < p.emptyPod.Length)
                p.emptyPod[p.loadSlot] = 0;
            MzAirWeapon w = MzAirWeapons.Get(p.loadType);
            p.rounds[p.loadSlot] = w != null ? Mathf.Max(1, w.perLoad) : 1;
            Save(p);
            ShowBombs(p);
            Log.Out("[PellavioAir] plane " + p.e.entityId + ": loaded a " + NameOf(p.loadType) + " in " + p.loadTime.ToString("0") + " s, stations " + p.LoadText());
            int next;
            if (NextLoad(p, player, out next)) {
                Begin(p, next);
                return;
            }
            GameManager.ShowTooltip(player, p.tag + ": " + p.LoadText() + " (Space drops in flight)", false, false, 0f);
        }

        /// <summary>
        /// Handles held fire for rate weapons from the pilot's seat. Aimed weapons are refused when
        /// the seat carries them (a gunner cone of zero or more with a gunner seat) or when a
        /// gunner is in place, with the tooltip shown at most every 2 s. Guns take their ammunition
        /// per shot, and the rate is 60/rpm seconds.
        /// </summary>
        private void Hold(Plane p, EntityPlayerLocal player) {
            if (p.loading || Time.time < p.nextShot)
                return;
            int turn = p.gunTurn;
            int station = p.NextOf(p.pick);
            p.gunTurn = turn;
            MzAirWeapon w = station >= 0 ? MzAirWeapons.Get(p.slot[station]) : null;
            if (w == null || w.rpm <= 0f)
                return;
            EntityMzPlane plane = p.e as EntityMzPlane;
            if (w.aim && plane != null && plane.gunnerCone >= 0f && p.gunSeat > 0) {
                if (Time.time > gNote) {
                    gNote = Time.time + 2f;
                    GameManager.ShowTooltip(player, p.tag + ": the " + w.name + " is fired from the gunner's seat (hold R on the ground to change seats)", false, false, 0f);
                }
                return;
            }
            if (w.aim && CrewGun(p)) {
                if (Time.time > gNote) {
                    gNote = Time.time + 2f;
                    GameManager.ShowTooltip(player, p.tag + ": the gunner has the " + w.name + (p.types.Length > 1 ? " (Left Alt picks another weapon)" : ""), false, false, 0f);
                }
                return;
            }
            if (plane != null && plane.OnGround && !w.groundOk)
                return;
            p.nextShot = Time.time + 60f / w.rpm;
            if (w.gun && !MzTurret.AirTake(player, p.e, w.item, Mathf.Max(1, w.per))) {
                p.nextShot = Time.time + 0.6f;
                GameManager.ShowTooltip(player, p.tag + ": no " + ItemName(w.item) + " in the aircraft's storage or your bag", false, false, 0f);
                return;
            }
            Release(p, player);
            // An aimed shot from the pilot is flagged so the next GunSend reports firing.
            if (w.aim)
                p.gunFired = true;
        }

        /// <summary>
        /// Adds a smoke trail for a motor-driven store: 2.2 s long, widening from 0.25 to 1.6, warm
        /// at the head and fading out grey.
        /// </summary>
        private static TrailRenderer MotorTrail(GameObject go) {
            TrailRenderer trail = go.AddComponent<TrailRenderer>();
            if (trailMat == null) {
                trailMat = new Material(Shader.Find("Sprites/Default"));
                trailMat.color = new Color(0.86f, 0.86f, 0.84f, 0.55f);
            }
            trail.sharedMaterial = trailMat;
            trail.time = 2.2f;
            trail.startWidth = 0.25f;
            trail.endWidth = 1.6f;
            trail.minVertexDistance = 1f;
            trail.numCapVertices = 2;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(new Color(1f, 0.85f, 0.6f), 0f),
                    new GradientColorKey(new Color(0.85f, 0.85f, 0.83f), 0.08f),
                    new GradientColorKey(new Color(0.7f, 0.7f, 0.7f), 1f)
                },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0.9f, 0f),
                    new GradientAlphaKey(0.55f, 0.1f),
                    new GradientAlphaKey(0f, 1f)
                });
            trail.colorGradient = gradient;
            return trail;
        }

        /// <summary>
        /// Builds a tracer object: a local-space line whose two points start at the object's
        /// origin, with an MzTracerTail component attached.
        /// </summary>
        private static GameObject Tracer() {
            GameObject go = new GameObject("PellavioAirTracer");
            LineRenderer lr = go.AddComponent<LineRenderer>();
            if (tracerMat == null) {
                tracerMat = new Material(Shader.Find("Sprites/Default"));
                tracerMat.color = new Color(1f, 0.82f, 0.35f, 1f);
            }
            lr.sharedMaterial = tracerMat;
            lr.useWorldSpace = false;
            lr.positionCount = 2;
            lr.SetPosition(0, Vector3.zero);
            lr.SetPosition(1, Vector3.zero);
            lr.startWidth = 0.07f;
            lr.endWidth = 0.02f;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            go.AddComponent<MzTracerTail>();
            return go;
        }

        /// <summary>
        /// Heat lock: picks the nearest living enemy, animal or vehicle between 5 m and lockRange
        /// and within lockCone of fwd, excluding the shooter. Chest positions are world
        /// coordinates, so Origin.position is subtracted.
        /// </summary>
        private static Entity Acquire(Vector3 from, Vector3 fwd, MzAirWeapon w, Entity self) {
            World world = GameManager.Instance.World;
            Entity best = null;
            float bestDist = float.MaxValue;
            List<Entity> list = world.Entities.list;
            for (int i = 0; i < list.Count; i++) {
                Entity e = list[i];
                if (e == null || e == self || e.IsDead())
                    continue;
                if (!(e is EntityEnemy || e is EntityAnimal || e is EntityVehicle))
                    continue;
                Vector3 to = e.getChestPosition() - Origin.position - from;
                float dist = to.magnitude;
                if (dist > w.lockRange || dist < 5f || Vector3.Angle(fwd, to) > w.lockCone || dist >= bestDist)
                    continue;
                bestDist = dist;
                best = e;
            }
            return best;
        }

        /// <summary>
        /// Launches one store or round from the chosen station. It works out the start point and
        /// direction, spawns the shape and adds a Bomb for FixedUpdate. It then tells other players
        /// and, for stores, uses up a round and saves.
        /// </summary>
        private void Release(Plane p, EntityPlayerLocal player) {
            p.dropPending = false;
            p.closeAt = Time.time + CloseAfter;
            // GunnerHold forces its station through relStation; otherwise the next station of the
            // picked type is used.
            int station = relStation >= 0 ? relStation : p.NextOf(p.pick);
            if (station < 0)
                return;
            MzAirWeapon w = MzAirWeapons.Get(p.slot[station]);
            Transform vis = p.Vis(station);
            GameObject shape = w != null ? w.ShotShape() : null;
            // Nothing is launched when there is no station model, no shot shape and no tracer.
            if (vis == null && shape == null && (w == null || !w.tracer))
                return;
            Transform root = p.e.PhysicsTransform != null ? p.e.PhysicsTransform : p.e.transform;
            Transform frame = p.body != null && p.body.parent != null ? p.body.parent : root;
            // The start is the station model's position, or else the station offset in the model
            // frame.
            Vector3 from = vis != null ? vis.position : frame.TransformPoint(p.at[station]);
            Quaternion rot = vis != null ? vis.rotation : root.rotation;
            p.lastFrom = (vis != null && vis.parent != null ? vis.parent : frame).InverseTransformPoint(from);
            Rigidbody rb = p.e.PhysicsTransform != null ? p.e.PhysicsTransform.GetComponent<Rigidbody>() : null;
            // Unaimed weapons leave along the plane's nose.
            Vector3 dir = root.forward;
            if (w != null && w.aim && relStation >= 0) {
                dir = GunFrame(p).TransformDirection(p.turretNow * Vector3.forward);
            } else if (w != null && w.aim) {
                Camera cam = Camera.main;
                if (cam != null) {
                    Ray ray = AimRay(cam);
                    RaycastHit hit;
                    // A pilot-aimed weapon heads for what the aim ray hits within range, or for
                    // the range point, but no more than aimCone away from the nose. Example: with
                    // aimCone 10 and a target 25° off, the shot goes 10° off toward it.
                    Vector3 want = ((Cast(ray.origin, ray.direction, w.range, rb, out hit) ? hit.point : ray.origin + ray.direction * w.range) - from).normalized;
                    dir = Vector3.Angle(root.forward, want) <= w.aimCone ? want : Vector3.RotateTowards(root.forward, want, w.aimCone * Mathf.Deg2Rad, 0f);
                }
            }
            // A drone-supplied direction overrides everything computed so far and is used once.
            bool forced = releaseDirOn;
            if (releaseDirOn) {
                releaseDirOn = false;
                dir = releaseDir;
            }
            // The turret station always fires from its muzzle along the slewed turret, even for
            // the pilot.
            if (w != null && w.aim && p.turret != null && station == p.turretStation) {
                from = p.turret.TransformPoint(p.turretMuzzle);
                dir = p.turret.parent.TransformDirection(p.turretNow * Vector3.forward);
            }
            if (w != null && w.aim && rb != null)
                dir = OwnMotion(dir, rb.GetPointVelocity(from), w.launch);
            // Spread turns the direction by random amounts up to ±spread degrees about the plane's
            // up and right axes.
            if (w != null && w.gun && w.spread > 0f)
                dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-w.spread, w.spread), root.up) * Quaternion.AngleAxis(UnityEngine.Random.Range(-w.spread, w.spread), root.right) * dir;
            GameObject go;
            if (w != null && w.tracer) {
                go = Tracer();
                go.transform.position = from;
                go.transform.rotation = Quaternion.LookRotation(dir);
            } else if (shape != null) {
                go = UnityEngine.Object.Instantiate(shape, from, Quaternion.LookRotation(dir));
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = root.gameObject.layer;
            } else {
                // With no shot shape, the station's own model is copied, keeping its world scale.
                go = UnityEngine.Object.Instantiate(vis.gameObject, from, rot);
                go.transform.localScale = vis.lossyScale;
            }
            go.name = "PellavioAirWeapon";
            go.SetActive(true);
            MzAirFx.Track(go.transform);
            // The start velocity is the carrier's velocity at the launch point plus the launch
            // speed along the direction.
            Bomb bomb = new Bomb {
                go = go,
                v = (rb != null ? rb.GetPointVelocity(from) : Vector3.zero) + (w != null ? dir * w.launch : Vector3.zero),
                owner = player != null ? player.entityId : -1,
                planeRb = rb,
                type = p.slot[station],
                guide = p
            };
            // For a forced direction the velocity ignores the carrier's heading: it runs along dir
            // at the plane's speed plus the launch speed.
            if (forced)
                bomb.v = dir * ((rb != null ? rb.velocity.magnitude : 0f) + (w != null ? w.launch : 0f));
            if (w != null && w.launch > 0f)
                go.transform.rotation = Quaternion.LookRotation(dir);
            // Gun rounds are marked so a hit deals round damage instead of an explosion.
            if (w != null && w.gun) {
                bomb.round = true;
                bomb.dir0 = dir;
            }
            if (w != null && w.motor > 0f)
                bomb.trail = MotorTrail(go);
            if (w != null && w.snd.Length > 0)
                MzAirSnd.Shot(root, w.snd, w.gun);
            if (w != null && w.heat) {
                bomb.target = Acquire(from, root.forward, w, p.e);
                if (bomb.target == null && player != null)
                    GameManager.ShowTooltip(player, p.tag + ": " + w.name + " fired without a lock", false, false, 0f);
            }
            // Bombs, and stores with no weapon entry, get a falling whistle, and the explosion
            // effects are prepared ahead.
            if (w == null || w.kind == "bomb") {
                bomb.whistle = MzAirSnd.Whistle(go.transform);
                MzAirFx.Prewarm();
            }
            bombs.Add(bomb);
            // Aimed gunfire is shared through GunSend and replayed by GhostGun, so it is left out
            // of the drop packet; everything else is sent.
            if (w == null || !w.gun || !w.aim)
                NetPackageMzAirDrop.Send(p.e.entityId, bomb.owner, bomb.type, from + Origin.position, bomb.v, p.lased, p.laseWorld);
            if (w == null || !w.gun)
                MzAirGround.Track(from + Origin.position, bomb.v, p.lased, p.laseWorld);
            // Guns return here because their ammunition comes from storage, so station rounds are
            // not used.
            if (w != null && w.gun)
                return;
            // The last round empties the station. A rocket launcher keeps its shape visible
            // through emptyPod, with its tubes shown empty.
            if (--p.rounds[station] <= 0) {
                if (station < p.emptyPod.Length)
                    p.emptyPod[station] = IsPod(p.Vis(station)) ? p.slot[station] : 0;
                p.slot[station] = 0;
                p.rounds[station] = 0;
            }
            Save(p);
            ShowBombs(p);
            // Launchers with a fire rate log only when a station runs empty; single stores log
            // every release.
            if (w != null && w.rpm > 0f) {
                if (p.slot[station] == 0)
                    Log.Out("[PellavioAir] plane " + p.e.entityId + ": " + NameOf(bomb.type) + " launcher on station " + station + " is empty");
                return;
            }
            Log.Out("[PellavioAir] plane " + p.e.entityId + ": " + NameOf(bomb.type) + " released at " + (from + Origin.position).ToString("F1") + ", speed " + bomb.v.magnitude.ToString("F1") + " m/s, laser " + p.lased + ", " + p.Loaded + " left");
        }

        /// <summary>
        /// Moves every store by hand each physics step, newest first so RemoveAt keeps the loop
        /// valid. Each step applies gravity, drag, motor thrust and guidance, then casts along the
        /// step for hits and checks the terrain height. A store ends on impact, below the world, or
        /// at the end of its life.
        /// </summary>
        private void FixedUpdate() {
            float dt = Time.fixedDeltaTime;
            for (int i = bombs.Count - 1; i >= 0; i--) {
                Bomb b = bombs[i];
                if (b.go == null) {
                    bombs.RemoveAt(i);
                    continue;
                }
                b.t += dt;
                Vector3 pos = b.go.transform.position;
                MzAirWeapon w = MzAirWeapons.Get(b.type);
                float drag = w != null ? w.drag : 0.02f;
                float seeker = w != null ? w.seeker : 70f;
                float turn = w != null ? w.turn : 20f;
                float penetrate = w != null ? w.penetrate : 0f;
                bool laser = w == null || w.laser;
                // Gravity is scaled per weapon. Drag is a fraction per second, so 0.02 at dt 0.02
                // multiplies the speed by 0.9996 each step.
                b.v += Physics.gravity * ((w != null ? w.gravity : 1f) * dt);
                b.v *= 1f - drag * dt;
                // The trail stops emitting once the motor has burned out, but stays until it
                // fades.
                if (b.trail != null && w != null && b.t > w.burn) {
                    b.trail.emitting = false;
                    b.trail = null;
                }
                // The motor adds motor metres per second squared along the velocity, or along the
                // nose when the store is almost still.
                if (w != null && w.motor > 0f && b.t <= w.burn)
                    b.v += (b.v.sqrMagnitude > 1f ? b.v.normalized : b.go.transform.forward) * (w.motor * dt);
                // Heat seekers turn toward the target's chest at turn degrees per second, keeping
                // their speed, and go off within fuze metres. A dead target drops the lock and the
                // store flies on.
                if (w != null && w.heat && b.target != null) {
                    if (b.target.IsDead()) {
                        b.target = null;
                    } else {
                        Vector3 toTarget = b.target.getChestPosition() - Origin.position - pos;
                        float speed = b.v.magnitude;
                        if (toTarget.magnitude <= w.fuze) {
                            if (b.ghost)
                                Kill(b);
                            else
                                Explode(b, pos);
                            bombs.RemoveAt(i);
                            continue;
                        }
                        b.v = Vector3.RotateTowards(b.v, toTarget.normalized * speed, turn * Mathf.Deg2Rad * dt, 0f);
                    }
                }
                bool guiding = false;
                // Ghosts follow the spot sent with them. Local stores follow their plane's live
                // laser, so moving the spot steers them.
                bool lased = b.ghost ? b.fixLased : b.guide != null && b.guide.lased;
                if (laser && lased && b.v.sqrMagnitude > 1f) {
                    Vector3 toSpot = (b.ghost ? b.fixLase : b.guide.laseWorld) - Origin.position - pos;
                    float speed = b.v.magnitude;
                    // Guidance only engages when the angle between velocity and spot is within the
                    // seeker angle. A turn of 20 at dt 0.02 allows 0.4° per step.
                    if (toSpot.sqrMagnitude > 1f && Vector3.Angle(b.v, toSpot) < seeker) {
                        b.v = Vector3.RotateTowards(b.v, toSpot.normalized * speed, turn * Mathf.Deg2Rad * dt, 0f);
                        guiding = true;
                    }
                }
                // Changes in guidance state are logged in debug mode.
                if (guiding != b.guiding) {
                    b.guiding = guiding;
                    if (MzDbg.On)
                        Log.Out("[PellavioAir] bomb " + (guiding ? "tracking the laser" : "falling free") + " at " + b.t.ToString("F1") + " s");
                }
                Vector3 step = b.v * dt;
                float len = step.magnitude;
                RaycastHit hit;
                // Casts the whole step plus 0.3 m, skipping the carrier's colliders.
                if (len > 0f && Cast(pos, step / len, len + 0.3f, b.planeRb, out hit)) {
                    Vector3 at = hit.point;
                    // Penetration moves the blast point further along the flight path.
                    if (penetrate > 0f)
                        at += b.v.normalized * penetrate;
                    if (b.ghost)
                        Kill(b);
                    else if (b.round)
                        RoundHit(b, pos, step / len, len + 0.6f);
                    else
                        Explode(b, at);
                    bombs.RemoveAt(i);
                    continue;
                }
                Vector3 next = pos + step;
                float surface;
                // Terrain check for places without a collider hit. Passing half a metre below the
                // surface counts as impact when the previous point was above it; a store already
                // below the surface is checked against MzAirGround.Ground instead.
                if (MzAirGround.Surface(next, out surface) && next.y < surface - 0.5f) {
                    bool fromAbove = pos.y >= surface - 0.5f;
                    bool hitGround = fromAbove;
                    float before = 0f;
                    bool haveBefore = false;
                    if (fromAbove) {
                        haveBefore = MzAirGround.Surface(pos, out before);
                    } else {
                        float ground;
                        if (MzAirGround.Ground(next, out ground) && next.y < ground - 0.5f) {
                            hitGround = true;
                            surface = ground;
                            haveBefore = MzAirGround.Ground(pos, out before);
                        }
                    }
                    if (hitGround) {
                        Vector3 at = new Vector3(next.x, surface + 0.3f, next.z);
                        // When the heights on both sides are known, the crossing point is
                        // interpolated: 2 m above before and 3 m below after puts it at 2/5 of the
                        // step.
                        if (haveBefore) {
                            float above = pos.y - before;
                            float below = next.y - surface;
                            if (above > 0f && below < 0f) {
                                Vector3 cross = pos + step * (above / (above - below));
                                float height;
                                bool haveHeight = fromAbove ? MzAirGround.Surface(cross, out height) : MzAirGround.Ground(cross, out height);
                                at = new Vector3(cross.x, (haveHeight ? height : surface) + 0.3f, cross.z);
                            }
                        }
                        // Penetration here moves the blast point straight down.
                        if (penetrate > 0f)
                            at += Vector3.down * penetrate;
                        if (b.ghost) {
                            Kill(b);
                        } else if (b.round) {
                            RoundHit(b, pos, b.v.normalized, len + 1.5f);
                        } else {
                            if (MzDbg.On)
                                Log.Out("[PellavioAir] " + NameOf(b.type) + ": no collision mesh at the impact, " + (fromAbove ? "surface" : "ground") + " height used");
                            Explode(b, at);
                        }
                        bombs.RemoveAt(i);
                        continue;
                    }
                }
                // Below -8 in world height the store is removed without an explosion.
                if (next.y + Origin.position.y < -8f) {
                    if (!b.ghost)
                        Log.Warning("[PellavioAir] " + NameOf(b.type) + " fell out of the world at " + (next + Origin.position).ToString("F0") + ": no explosion");
                    Kill(b);
                    bombs.RemoveAt(i);
                    continue;
                }
                MzAirSnd.WhistleTick(b.whistle, next, b.v, b.t);
                b.go.transform.position = next;
                // Launched weapons point along their velocity. Dropped ones turn their nose toward
                // it gradually, by a share of 2·dt per step.
                if (b.v.sqrMagnitude > 1f)
                    b.go.transform.rotation = w != null && w.launch > 0f ? Quaternion.LookRotation(b.v) : Quaternion.Slerp(b.go.transform.rotation, Quaternion.LookRotation(b.v), 2f * dt);
                // At the end of life, missiles and rockets explode where they are; bombs, rounds
                // and ghosts just vanish.
                if (b.t > (w != null ? w.life : BombLife)) {
                    if (!b.ghost && !b.round && w != null && (w.kind == "missile" || w.kind == "rocket"))
                        Explode(b, next);
                    else
                        Kill(b);
                    bombs.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns the nearest raycast hit that is not on the given rigidbody. All hits are
        /// collected because the carrier's colliders may be the nearest. Trigger colliders are
        /// ignored, and the mask -5 has every bit set except bit 2, so that layer is left out.
        /// </summary>
        public static bool Cast(Vector3 from, Vector3 dir, float dist, Rigidbody plane, out RaycastHit best) {
            best = default(RaycastHit);
            bool found = false;
            float nearest = float.MaxValue;
            RaycastHit[] hits = Physics.RaycastAll(from, dir, dist, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++) {
                Collider col = hits[i].collider;
                if (col == null)
                    continue;
                if (plane != null && col.attachedRigidbody == plane)
                    continue;
                if (hits[i].distance < nearest) {
                    nearest = hits[i].distance;
                    best = hits[i];
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Returns the number of loaded stations, or 0 for a vehicle without a record.
        /// </summary>
        public int DroneLoaded(EntityVehicle e) {
            Plane p;
            if (e == null || !planes.TryGetValue(e.entityId, out p))
                return 0;
            return p.Loaded;
        }

        /// <summary>
        /// Returns the type on the first loaded station, or 0 when none is loaded.
        /// </summary>
        public int DroneNextType(EntityVehicle e) {
            Plane p;
            if (e == null || !planes.TryGetValue(e.entityId, out p))
                return 0;
            int station = p.Next;
            if (station < 0)
                return 0;
            return p.slot[station];
        }

        /// <summary>
        /// Fills free stations from the vehicle's own storage only. It goes through every non-gun
        /// type in order, at most 16 per type, and returns how many stations were filled.
        /// </summary>
        public int DroneLoad(EntityVehicle e) {
            Plane p;
            if (e == null || e.bag == null || !planes.TryGetValue(e.entityId, out p))
                return 0;
            int loaded = 0;
            foreach (int type in p.types) {
                MzAirWeapon w = MzAirWeapons.Get(type);
                if (w == null || w.gun)
                    continue;
                ItemValue iv = ItemClass.GetItem(ItemOf(type), false);
                if (iv == null || iv.IsEmpty())
                    continue;
                for (int n = 0; n < 16; n++) {
                    int s = p.FreeFor(type);
                    if (s < 0 || e.bag.GetItemCount(iv, -1, -1, true) <= 0 || e.bag.DecItem(iv, 1, false, null) <= 0)
                        break;
                    p.slot[s] = type;
                    if (s < p.emptyPod.Length)
                        p.emptyPod[s] = 0;
                    p.rounds[s] = Mathf.Max(1, w.perLoad);
                    loaded++;
                }
            }
            if (loaded > 0) {
                e.SetBagModified();
                Save(p);
                ShowBombs(p);
            }
            return loaded;
        }

        /// <summary>
        /// Releases the first loaded store on request. It picks that store's type, lases the given
        /// spot for 20 s, and uses dir once if it is not near zero. Loaded counts stations, so true
        /// means the release emptied a station.
        /// </summary>
        public bool DroneRelease(EntityVehicle e, EntityPlayerLocal owner, Vector3 laseWorld, Vector3 dir) {
            Plane p;
            if (e == null || !planes.TryGetValue(e.entityId, out p))
                return false;
            int station = p.Next;
            if (station < 0)
                return false;
            releaseDirOn = dir.sqrMagnitude > 0.5f;
            releaseDir = dir.normalized;
            p.pick = p.slot[station];
            p.lased = true;
            p.laseWorld = laseWorld;
            p.remoteUntil = Time.time + 20f;
            int before = p.Loaded;
            Release(p, owner);
            releaseDirOn = false;
            return p.Loaded < before;
        }

        /// <summary>
        /// Spawns a gun round for a vehicle on request: a tracer with spread, moving at carrier
        /// velocity plus launch speed, plus a drop packet for others. A vehicle without a record
        /// gets a bare Plane holding it, because RoundHit finds the vehicle through guide.
        /// itemOver, when given, replaces the weapon's ammunition item in the hit.
        /// </summary>
        public static void DroneShot(EntityVehicle e, int ownerId, int type, Vector3 srcPos, Vector3 dir, string item = null) {
            MzAirPlanes self = Instance;
            MzAirWeapon w = MzAirWeapons.Get(type);
            if (self == null || w == null || e == null)
                return;
            Plane p;
            self.planes.TryGetValue(e.entityId, out p);
            Transform root = e.PhysicsTransform != null ? e.PhysicsTransform : e.transform;
            Rigidbody rb = root.GetComponent<Rigidbody>();
            if (w.spread > 0f)
                dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-w.spread, w.spread), root.up) * Quaternion.AngleAxis(UnityEngine.Random.Range(-w.spread, w.spread), root.right) * dir;
            GameObject go = Tracer();
            go.transform.position = srcPos;
            go.transform.rotation = Quaternion.LookRotation(dir);
            go.name = "PellavioAirWeapon";
            go.SetActive(true);
            MzAirFx.Track(go.transform);
            Bomb bomb = new Bomb {
                go = go,
                v = (rb != null ? rb.GetPointVelocity(srcPos) : Vector3.zero) + dir * w.launch,
                owner = ownerId,
                planeRb = rb,
                type = type,
                guide = p ?? new Plane { e = e },
                round = true,
                dir0 = dir,
                itemOver = item
            };
            if (w.snd.Length > 0)
                MzAirSnd.Shot(root, w.snd, true);
            self.bombs.Add(bomb);
            NetPackageMzAirDrop.Send(e.entityId, ownerId, type, srcPos + Origin.position, bomb.v, false, Vector3.zero);
        }

        /// <summary>
        /// Applies a round's hit through MzTurret.AirHit, from the step start along dir over reach
        /// metres, in world coordinates. The object is removed first, and nothing more happens
        /// without a weapon entry or a vehicle.
        /// </summary>
        private void RoundHit(Bomb b, Vector3 fromScene, Vector3 dir, float reach) {
            MzAirWeapon w = MzAirWeapons.Get(b.type);
            Kill(b);
            if (w == null)
                return;
            World world = GameManager.Instance.World;
            EntityPlayerLocal owner = world.GetEntity(b.owner) as EntityPlayerLocal;
            EntityVehicle vehicle = b.guide != null ? b.guide.e : null;
            if (vehicle == null)
                return;
            MzTurret.AirHit(world, vehicle, owner, fromScene + Origin.position, dir, reach, b.itemOver ?? w.item, Mathf.Max(1, w.per), w.dmg, w.blockDmg);
        }

        /// <summary>
        /// Explodes a store through the server explosion, using the item's explosion data at the
        /// world position. With debug on, it logs the block column, effect values, and solid block
        /// counts before and after. Local blast effects play here only when MzAirBlast is off.
        /// </summary>
        private void Explode(Bomb b, Vector3 at) {
            Kill(b);
            string itemName = ItemOf(b.type);
            ItemClass ic = ItemClass.GetItemClass(itemName, false);
            if (ic == null) {
                Log.Warning("[PellavioAir] item " + itemName + " not found, no explosion");
                return;
            }
            ExplosionData data = new ExplosionData(ic.Properties, ic.Effects);
            Vector3 worldPos = at + Origin.position;
            int solidBefore = MzDbg.On ? Solid(worldPos, data.BlockRadius) : 0;
            if (MzDbg.On) {
                World world = GameManager.Instance.World;
                Vector3i blockPos = World.worldToBlockPos(worldPos);
                string column = "";
                for (int dy = 2; dy >= -3; dy--) {
                    BlockValue bv = world.GetBlock(blockPos + new Vector3i(0, dy, 0));
                    Block block = bv.Block;
                    column = column + " y" + (dy >= 0 ? "+" : "") + dy + "=" + (bv.isair ? "air" : block.GetBlockName() + "(max " + block.MaxDamage + ", hard " + block.GetHardness() + ", res " + block.GetExplosionResistance() + ")");
                }
                ItemValue iv = ItemClass.GetItem(itemName, false);
                EntityAlive owner = world.GetEntity(b.owner) as EntityAlive;
                Log.Out("[PellavioAir] crater check values: block damage through the game's effects "
                    + EffectManager.GetValue(PassiveEffects.ExplosionBlockDamage, iv, data.BlockDamage, owner, null, iv.ItemClass.ItemTags, true, true, true, true, true, 1, true, false).ToString("F0")
                    + " with the owner, "
                    + EffectManager.GetValue(PassiveEffects.ExplosionBlockDamage, iv, data.BlockDamage, null, null, iv.ItemClass.ItemTags, true, true, true, true, true, 1, true, false).ToString("F0")
                    + " without; radius "
                    + EffectManager.GetValue(PassiveEffects.ExplosionRadius, iv, data.BlockRadius, owner, null, iv.ItemClass.ItemTags, true, true, true, true, true, 1, true, false).ToString("F1")
                    + " / "
                    + EffectManager.GetValue(PassiveEffects.ExplosionRadius, iv, data.BlockRadius, null, null, iv.ItemClass.ItemTags, true, true, true, true, true, 1, true, false).ToString("F1")
                    + "; owner " + (owner != null ? owner.GetType().Name + " scale block " + owner.GetBlockDamageScale(false) + " terrain " + owner.GetBlockDamageScale(true) : "none")
                    + "; damage bonus table " + (data.damageMultiplier != null ? "earth x" + data.damageMultiplier.Get("earth") + " stone x" + data.damageMultiplier.Get("stone") : "none"));
                Log.Out("[PellavioAir] crater check before: " + solidBefore + " solid blocks within " + data.BlockRadius + " m;" + column + "; trader area " + world.IsWithinTraderArea(blockPos) + ", land protection x" + world.GetLandProtectionHardnessModifier(blockPos, world.GetEntity(b.owner) as EntityAlive, GameManager.Instance.persistentPlayers.GetPlayerDataFromEntityID(b.owner)));
            }
            GameManager.Instance.ExplosionServer(worldPos, World.worldToBlockPos(worldPos), MzAirBlast.Mark(b.type), data, b.owner, 0f, false, ItemClass.GetItem(itemName, false));
            if (MzDbg.On) {
                int solidAfter = Solid(worldPos, data.BlockRadius);
                Log.Out("[PellavioAir] crater check after: " + solidAfter + " solid blocks (" + (solidBefore - solidAfter) + " removed)");
            }
            if (!MzAirBlast.On)
                BlastFx(b.type, at, data.EntityRadius);
            // Distance from the laser spot, logged only when the plane still has a spot lased.
            float offLaser = b.guide != null && b.guide.lased ? Vector3.Distance(worldPos, b.guide.laseWorld) : -1f;
            Log.Out("[PellavioAir] " + NameOf(b.type) + " hit at " + worldPos.ToString("F1") + " after " + b.t.ToString("F1") + " s, impact speed " + b.v.magnitude.ToString("F1") + " m/s, guided " + b.guiding + (offLaser >= 0f ? ", " + offLaser.ToString("F1") + " m from the laser spot" : "") + ", explosion " + data.ParticleIndex + ", blocks " + data.BlockRadius + " m / " + data.BlockDamage + ", entities " + data.EntityRadius + " m / " + data.EntityDamage);
        }

        /// <summary>
        /// Counts non-air blocks inside a sphere. r 2.5 rounds up to 3, so a 7 by 7 by 7 cube is
        /// tested.
        /// </summary>
        private static int Solid(Vector3 world, float r) {
            World w = GameManager.Instance.World;
            Vector3i center = World.worldToBlockPos(world);
            int count = 0;
            int n = Mathf.CeilToInt(r);
            for (int x = -n; x <= n; x++) {
                for (int y = -n; y <= n; y++) {
                    for (int z = -n; z <= n; z++) {
                        if (x * x + y * y + z * z <= r * r && !w.GetBlock(center + new Vector3i(x, y, z)).isair)
                            count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Plays blast effects scaled by the weapon's fx value (1 when unknown), plus the boom
        /// sound.
        /// </summary>
        public static void BlastFx(int type, Vector3 at, float entityRadius) {
            MzAirFx.Blast(at, entityRadius, MzAirWeapons.Get(type) != null ? MzAirWeapons.Get(type).fx : 1f);
            MzAirSnd.Boom(at, type);
            if (MzDbg.On)
                Log.Out("[PellavioAir] blast effects: " + NameOf(type) + " at " + (at + Origin.position).ToString("F0") + ", radius " + entityRadius);
        }

        /// <summary>
        /// Replays another player's release as a visual store. Packets whose owner is the local
        /// player are ignored, and non-gun releases snap the plane's doors open. The shape is the
        /// shot shape, else a station model of that type, else the weapon prefab, else an empty
        /// object.
        /// </summary>
        public void Ghost(int planeId, int owner, int type, Vector3 posWorld, Vector3 vel, bool lased, Vector3 laseWorld) {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null)
                return;
            EntityPlayerLocal player = world.GetPrimaryPlayer();
            if (player != null && player.entityId == owner)
                return;
            Plane p;
            planes.TryGetValue(planeId, out p);
            MzAirWeapon w = MzAirWeapons.Get(type);
            bool gun = w != null && w.gun;
            Transform model = null;
            GameObject shot = w != null && !w.tracer ? w.ShotShape() : null;
            if (p != null && p.HasDoors && !gun) {
                p.door = 1f;
                p.doorTarget = 1f;
                p.closeAt = Time.time + CloseAfter;
            }
            if (shot != null)
                model = shot.transform;
            else if (p != null && (w == null || !w.tracer))
                model = p.AnyVis(type);
            if (model == null && w != null && !w.tracer && w.prefab.Length > 0) {
                GameObject shape = w.Shape();
                if (shape != null)
                    model = shape.transform;
            }
            Vector3 pos = posWorld - Origin.position;
            Quaternion rot = vel.sqrMagnitude > 1f ? Quaternion.LookRotation(vel) : Quaternion.identity;
            GameObject go;
            if (w != null && w.tracer) {
                go = Tracer();
                go.transform.position = pos;
                go.transform.rotation = rot;
            } else if (model != null) {
                go = UnityEngine.Object.Instantiate(model.gameObject, pos, rot);
                // A station model taken from the plane keeps its world scale; other shapes use
                // scale 1.
                go.transform.localScale = p != null && shot == null ? model.lossyScale : Vector3.one;
                go.SetActive(true);
            } else {
                go = new GameObject();
            }
            go.name = "PellavioF117BombGhost";
            MzAirFx.Track(go.transform);
            Bomb bomb = new Bomb {
                go = go,
                v = vel,
                owner = owner,
                type = type,
                ghost = true,
                fixLased = lased,
                fixLase = laseWorld,
                planeRb = p != null && p.e.PhysicsTransform != null ? p.e.PhysicsTransform.GetComponent<Rigidbody>() : null
            };
            if (gun) {
                bomb.round = true;
                bomb.dir0 = vel.normalized;
            }
            if (w != null && w.motor > 0f)
                bomb.trail = MotorTrail(go);
            if (w != null && w.snd.Length > 0 && p != null)
                MzAirSnd.Shot(p.e.PhysicsTransform != null ? p.e.PhysicsTransform : p.e.transform, w.snd, gun);
            if (w == null || w.kind == "bomb") {
                bomb.whistle = MzAirSnd.Whistle(go.transform);
                MzAirFx.Prewarm();
            }
            bombs.Add(bomb);
            if (MzDbg.On)
                Log.Out("[PellavioAir] another player's " + NameOf(type) + " released at " + posWorld.ToString("F0") + " (plane " + planeId + (p != null ? "" : ", not loaded here") + ")");
        }

        /// <summary>
        /// Finds a rocket launcher mesh: a material whose name has _rk and a count, on a submesh
        /// whose index count divides by count×3. Example: 7 rockets and 1680 indices give 240 per
        /// rocket. The mesh is copied, so emptying one launcher leaves others sharing the mesh
        /// full. Results are cached, null included.
        /// </summary>
        private static PodMesh PodOf(Transform t) {
            if (t == null)
                return null;
            PodMesh pod;
            int id = t.GetInstanceID();
            if (podMeshes.TryGetValue(id, out pod))
                return pod;
            // Past 96 entries, entries whose transform is gone are dropped and their mesh copies
            // destroyed.
            if (podMeshes.Count > 96) {
                List<int> gone = new List<int>();
                foreach (KeyValuePair<int, PodMesh> kv in podMeshes) {
                    if (kv.Value == null || kv.Value.t == null) {
                        if (kv.Value != null && kv.Value.mesh != null)
                            UnityEngine.Object.Destroy(kv.Value.mesh);
                        gone.Add(kv.Key);
                    }
                }
                foreach (int key in gone)
                    podMeshes.Remove(key);
            }
            pod = null;
            MeshFilter mf = t.GetComponentInChildren<MeshFilter>(true);
            MeshRenderer mr = mf != null ? mf.GetComponent<MeshRenderer>() : null;
            if (mf != null && mr != null && mf.sharedMesh != null) {
                Material[] mats = mr.sharedMaterials;
                for (int i = 0; i < mats.Length && pod == null; i++) {
                    string name = mats[i] != null ? mats[i].name : "";
                    int mark = name.LastIndexOf("_rk");
                    int count;
                    // Runtime material names may carry the suffix (Instance), which is stripped
                    // before parsing the count.
                    if (mark >= 0 && int.TryParse(name.Substring(mark + 3).Replace(" (Instance)", ""), out count) && count >= 1 && i < mf.sharedMesh.subMeshCount) {
                        // A mesh that cannot be read cannot be changed, so its tubes stay full.
                        if (!mf.sharedMesh.isReadable) {
                            Log.Warning("[PellavioAir] launcher " + t.name + ": mesh not readable, its tubes stay full");
                            break;
                        }
                        SubMeshDescriptor sub = mf.sharedMesh.GetSubMesh(i);
                        if (sub.indexCount % (count * 3) != 0) {
                            Log.Warning("[PellavioAir] launcher " + t.name + ": " + sub.indexCount + " rocket indices do not divide by " + count + " rockets");
                            break;
                        }
                        Mesh own = UnityEngine.Object.Instantiate(mf.sharedMesh);
                        own.name = mf.sharedMesh.name + "_own";
                        mf.sharedMesh = own;
                        pod = new PodMesh { mesh = own, t = t, sub = i, start = sub.indexStart, per = sub.indexCount / count, count = count };
                    }
                }
            }
            podMeshes[id] = pod;
            return pod;
        }

        private static bool IsPod(Transform t) {
            return PodOf(t) != null;
        }

        /// <summary>
        /// Tints a launcher's _body, _band and _hard materials per material slot through a property
        /// block, leaving the shared materials untouched. Objects whose first renderer has no _rk
        /// material are left alone.
        /// </summary>
        internal static void PodPaint(Transform t, Color c) {
            if (t == null)
                return;
            MeshRenderer[] renderers = t.GetComponentsInChildren<MeshRenderer>(true);
            if (renderers.Length == 0)
                return;
            if (podBlock == null)
                podBlock = new MaterialPropertyBlock();
            bool launcher = false;
            foreach (Material m in renderers[0].sharedMaterials) {
                if (m != null && m.name.Contains("_rk"))
                    launcher = true;
            }
            if (!launcher)
                return;
            foreach (MeshRenderer r in renderers) {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) {
                    string name = mats[i] != null ? mats[i].name : "";
                    if (name.EndsWith("_body") || name.EndsWith("_band") || name.EndsWith("_hard")) {
                        r.GetPropertyBlock(podBlock, i);
                        podBlock.SetColor("_Color", c);
                        r.SetPropertyBlock(podBlock, i);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the first rounds tubes by shortening the launcher submesh to per×rounds indices; 3
        /// of 7 at 240 each gives 720. Skipped when the count already matches.
        /// </summary>
        internal static void PodFill(Transform t, int rounds) {
            PodMesh pod = PodOf(t);
            if (pod == null || pod.mesh == null)
                return;
            rounds = Mathf.Clamp(rounds, 0, pod.count);
            if (pod.shown == rounds)
                return;
            SubMeshDescriptor sub = pod.mesh.GetSubMesh(pod.sub);
            sub.indexStart = pod.start;
            sub.indexCount = pod.per * rounds;
            pod.mesh.SetSubMesh(pod.sub, sub, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
            pod.shown = rounds;
        }

        /// <summary>
        /// Builds an inactive copy of the weapon's shape under parent at the given pose and layer.
        /// Returns null when there is no shape or no parent.
        /// </summary>
        private static Transform MakeShape(int type, Transform parent, Vector3 pos, Quaternion rot, int layer, string name) {
            MzAirWeapon w = MzAirWeapons.Get(type);
            GameObject shape = w != null ? w.Shape() : null;
            if (shape == null || parent == null)
                return null;
            GameObject go = UnityEngine.Object.Instantiate(shape, parent, false);
            go.name = name;
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = Vector3.one;
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
            go.SetActive(false);
            return go.transform;
        }

        /// <summary>
        /// Attaches new plane entities that have a twin bay or stations. It drops records whose
        /// entity has left, disposing their lamps and destroying their impact and laser markers.
        /// The store file is read on the first scan.
        /// </summary>
        private void Scan(World w) {
            if (store == null)
                LoadStore();
            HashSet<int> seen = new HashSet<int>();
            List<Entity> list = w.Entities.list;
            for (int i = 0; i < list.Count; i++) {
                EntityMzPlane e = list[i] as EntityMzPlane;
                if (e == null)
                    continue;
                if (e.bay != "twin" && (e.stations == null || e.stations.Length == 0))
                    continue;
                seen.Add(e.entityId);
                if (!planes.ContainsKey(e.entityId))
                    Attach(e);
            }
            List<int> gone = new List<int>();
            foreach (KeyValuePair<int, Plane> kv in planes) {
                if (!seen.Contains(kv.Key) || kv.Value.e == null)
                    gone.Add(kv.Key);
            }
            foreach (int id in gone) {
                Plane p;
                if (planes.TryGetValue(id, out p) && p.lights != null)
                    p.lights.Dispose();
                planes.Remove(id);
                Mark mark;
                if (marks.TryGetValue(id, out mark)) {
                    if (mark.go != null)
                        UnityEngine.Object.Destroy(mark.go);
                    marks.Remove(id);
                }
                if (laserMarks.TryGetValue(id, out mark)) {
                    if (mark.go != null)
                        UnityEngine.Object.Destroy(mark.go);
                    laserMarks.Remove(id);
                }
            }
        }

        /// <summary>
        /// Moves the station point by the weapon's hang distance: up for u, not at all for c,
        /// outward along X for o (away from the centre line), and down otherwise. Example: x -1.2
        /// with hang 0.3 and mode o gives x -1.5. The mode comes from stationMode, else stationAxis
        /// true means c.
        /// </summary>
        private static Vector3 StationPoint(EntityMzPlane e, int i, float hang) {
            Vector3 at = e.stations[i];
            char mode = e.stationMode != null && i < e.stationMode.Length ? e.stationMode[i] : e.stationAxis != null && i < e.stationAxis.Length && e.stationAxis[i] ? 'c' : ' ';
            switch (mode) {
                case 'u':
                    return at + Vector3.up * hang;
                case 'c':
                    return at;
                case 'o':
                    return at + Vector3.right * (at.x < 0f ? -hang : hang);
                default:
                    return at - Vector3.up * hang;
            }
        }

        /// <summary>
        /// Station tilt about X and roll about Z, in degrees, with 0 where a value is missing.
        /// </summary>
        private static Quaternion StationRot(EntityMzPlane e, int i) {
            return Quaternion.Euler(e.stationTilt != null && i < e.stationTilt.Length ? e.stationTilt[i] : 0f, 0f, e.stationRoll != null && i < e.stationRoll.Length ? e.stationRoll[i] : 0f);
        }

        /// <summary>
        /// Builds a plane record in this order: bay hinges and their rest rotations, a display tag,
        /// the weapon list, and a shape for each allowed type on each station. It then restores
        /// saved loads and adds fixed guns, the turret, the aim station, the gunner seat and the
        /// outside-view sizes, then lamps.
        /// </summary>
        private void Attach(EntityMzPlane e) {
            Plane p = new Plane {
                hideStores = e.storesOnModel,
                e = e,
                bayL = FindDeep(e.transform, "BayL_Hinge"),
                bayR = FindDeep(e.transform, "BayR_Hinge"),
                body = FindDeep(e.transform, "Body")
            };
            p.bayL2 = FindDeep(e.transform, "BayL2_Hinge");
            p.bayR2 = FindDeep(e.transform, "BayR2_Hinge");
            if (p.bayL != null)
                p.bayL0 = p.bayL.localRotation;
            if (p.bayR != null)
                p.bayR0 = p.bayR.localRotation;
            if (p.bayL2 != null)
                p.bayL20 = p.bayL2.localRotation;
            if (p.bayR2 != null)
                p.bayR20 = p.bayR2.localRotation;
            string className = EntityClass.list[e.entityClass].entityClassName;
            string localName = Localization.Get(className, false, null);
            // Uses the localized class name when one exists, otherwise the class name.
            p.tag = string.IsNullOrEmpty(localName) || localName == className ? className : localName;
            // Planes without their own weapon list take every known type in MzAirWeapons.Order.
            p.types = e.weaponTypes != null && e.weaponTypes.Length != 0 ? e.weaponTypes : MzAirWeapons.Order.ToArray();
            p.pick = p.types.Length != 0 ? p.types[0] : 12;
            List<Dictionary<int, Transform>> vis = new List<Dictionary<int, Transform>>();
            Transform bombL = FindDeep(e.transform, "BombL");
            Transform bombR = FindDeep(e.transform, "BombR");
            // Shapes for every allowed type on every station are built up front and left inactive;
            // ShowBombs later switches on the loaded one. Tracer weapons get no shape.
            if (e.stations != null && e.stations.Length != 0) {
                Transform frame;
                // Shapes hang under the body's parent, else under a child M of the model, else
                // under the entity.
                if (p.body != null && p.body.parent != null)
                    frame = p.body.parent;
                else if (e.ModelTransform != null)
                    frame = e.ModelTransform.Find("M") ?? e.ModelTransform;
                else
                    frame = e.transform;
                for (int s = 0; s < e.stations.Length; s++) {
                    Dictionary<int, Transform> shapes = new Dictionary<int, Transform>();
                    foreach (int type in p.types) {
                        if (e.stationAllow != null && e.stationAllow[s] != null && Array.IndexOf(e.stationAllow[s], type) < 0)
                            continue;
                        MzAirWeapon w = MzAirWeapons.Get(type);
                        shapes[type] = w != null && w.tracer ? null : MakeShape(type, frame, StationPoint(e, s, w != null ? w.hang : 0f), StationRot(e, s), frame.gameObject.layer, "Station" + s + "_" + type);
                        if (e.hasPodColor)
                            PodPaint(shapes[type], e.podColor);
                    }
                    vis.Add(shapes);
                }
            } else if (bombL != null && bombR != null) {
                foreach (Transform nub in new Transform[] { bombL, bombR }) {
                    Dictionary<int, Transform> shapes = new Dictionary<int, Transform>();
                    shapes[12] = nub;
                    foreach (int type in p.types) {
                        if (type != 12)
                            shapes[type] = MakeShape(type, nub.parent, nub.localPosition + (type == 27 ? Gbu27Offset : Vector3.zero), Quaternion.Euler(type == 27 ? BayTilt : 0f, 0f, 0f), nub.gameObject.layer, nub.name + "_" + type);
                    }
                    vis.Add(shapes);
                }
            }
            // All per-station arrays are sized by the number of shape sets, one set per station.
            p.vis = vis.ToArray();
            p.emptyPod = new int[p.vis.Length];
            p.slot = new int[p.vis.Length];
            p.rounds = new int[p.vis.Length];
            p.allow = new int[p.vis.Length][];
            p.at = new Vector3[p.vis.Length];
            if (e.stations != null) {
                for (int s = 0; s < p.at.Length && s < e.stations.Length; s++) {
                    p.at[s] = e.stations[s];
                    if (e.stationAllow != null)
                        p.allow[s] = e.stationAllow[s];
                }
            }
            // Restores saved stations: value % 1000 is the type and value / 1000 the rounds, so
            // 3014 is type 14 with 3 rounds. Unknown types become empty, and a saved value without
            // rounds gets a full perLoad.
            int[] saved;
            if (store != null && store.TryGetValue(e.entityId, out saved)) {
                for (int s = 0; s < p.slot.Length && s < saved.Length; s++) {
                    p.slot[s] = saved[s] % 1000;
                    MzAirWeapon w = MzAirWeapons.Get(p.slot[s]);
                    if (w == null)
                        p.slot[s] = 0;
                    p.rounds[s] = p.slot[s] == 0 ? 0 : saved[s] / 1000 > 0 ? saved[s] / 1000 : Mathf.Max(1, w.perLoad);
                }
            }
            // Saved stores that the station or plane no longer accepts are removed. A full non-gun
            // load is put back as one item in the vehicle storage when it fits; on stations that
            // allow a single gun nothing is returned.
            bool changed = false;
            for (int s = 0; s < p.slot.Length; s++) {
                int type = p.slot[s];
                if (type == 0 || p.Fits(s, type) && Array.IndexOf(p.types, type) >= 0)
                    continue;
                bool gunStation = false;
                if (p.allow[s] != null && p.allow[s].Length == 1) {
                    MzAirWeapon only = MzAirWeapons.Get(p.allow[s][0]);
                    gunStation = only != null && only.gun;
                }
                MzAirWeapon was = MzAirWeapons.Get(type);
                bool returned = false;
                try {
                    if (!gunStation && was != null && !was.gun && p.rounds[s] >= Mathf.Max(1, was.perLoad) && e.bag != null) {
                        ItemValue iv = ItemClass.GetItem(ItemOf(type), false);
                        if (iv != null && !iv.IsEmpty()) {
                            returned = ((InventoryBase)e.bag).AddItem(new ItemStack(iv, 1));
                            if (returned)
                                ((EntityVehicle)e).SetBagModified();
                        }
                    }
                } catch (Exception ex) {
                    Log.Warning("[PellavioAir] " + p.tag + ": could not put the " + NameOf(type) + " back in the storage: " + ex.Message);
                }
                Log.Out("[PellavioAir] " + p.tag + " " + e.entityId + ": station " + s + " no longer takes the " + NameOf(type) + " that was saved on it, " + (gunStation ? "cleared (the station is a fitted gun's, the number was an old save line)" : returned ? "put back in the aircraft storage" : "taken off"));
                p.slot[s] = 0;
                p.rounds[s] = 0;
                changed = true;
            }
            if (changed)
                Save(p);
            // A station whose allow list holds exactly one gun type is loaded with that gun
            // permanently, with a single round.
            for (int s = 0; s < p.slot.Length; s++) {
                foreach (int type in p.types) {
                    MzAirWeapon gun = MzAirWeapons.Get(type);
                    if (gun != null && gun.gun && p.Fits(s, type) && p.allow[s] != null && p.allow[s].Length == 1) {
                        p.slot[s] = type;
                        p.rounds[s] = 1;
                    }
                }
            }
            ShowBombs(p);
            // The Turret object is kept only when a station carries an aimable gun. The first such
            // station provides its muzzle point, converted from the model frame into the turret's
            // local space.
            p.turret = FindDeep(e.transform, "Turret");
            if (p.turret != null && p.turret.parent != null) {
                p.turretRest = p.turret.localRotation;
                for (int s = 0; s < p.slot.Length && p.turretStation < 0; s++) {
                    MzAirWeapon tw = MzAirWeapons.Get(p.slot[s]);
                    if (tw != null && tw.gun && tw.aim) {
                        p.turretStation = s;
                        p.turretType = p.slot[s];
                        p.turretMuzzle = p.turret.InverseTransformPoint(p.turret.parent.TransformPoint(p.at[s]));
                    }
                }
                if (p.turretStation < 0)
                    p.turret = null;
            }
            // The aim station is the first station with an aimable gun, with or without a turret.
            for (int s = 0; s < p.slot.Length && p.aimStation < 0; s++) {
                MzAirWeapon aw = MzAirWeapons.Get(p.slot[s]);
                if (aw != null && aw.gun && aw.aim)
                    p.aimStation = s;
            }
            Renderer bodyRenderer = p.body != null ? p.body.GetComponent<Renderer>() : null;
            // Gunner seat data applies only when there is a gun to aim. With a positive cone the
            // turret starts along the seat's axis.
            if (e.gunnerSeat > 0 && p.aimStation >= 0) {
                p.gunSeat = e.gunnerSeat;
                p.gunSight = e.gunnerSight;
                p.gunSightSet = e.gunnerSightSet;
                p.gunAxis = Quaternion.Euler(0f, e.gunnerAxis, 0f);
                p.gunCone = e.gunnerCone;
                if (p.gunCone > 0f)
                    p.turretNow = p.gunAxis;
            }
            // Outside-view distances come from the body's bounds: back 0.9 of the larger
            // horizontal size within 8..24 m, and up 0.75 of the height within 2..6 m. A 20 m wide
            // body gives 18 m back.
            if (bodyRenderer != null) {
                p.gunOutBack = Mathf.Clamp(0.9f * Mathf.Max(bodyRenderer.bounds.size.x, bodyRenderer.bounds.size.z), 8f, 24f);
                p.gunOutUp = Mathf.Clamp(0.75f * bodyRenderer.bounds.size.y, 2f, 6f);
                p.gunEye = new Vector3(0f, 0.5f * bodyRenderer.bounds.size.y, 0.2f * bodyRenderer.bounds.size.z);
            }
            if (p.body != null)
                p.lights = new MzAirLights(e, p.body);
            planes[e.entityId] = p;
            Log.Out("[PellavioAir] attached to " + p.tag + " " + e.entityId + ": " + p.slot.Length + " stations, bay doors " + p.HasDoors
                + ", weapons " + string.Join(",", Array.ConvertAll(p.types, x => x.ToString()))
                + ", loaded " + p.LoadText()
                + ", turret " + (p.turret != null ? "on station " + p.turretStation + ", muzzle " + p.turretMuzzle.ToString("F2") : "none")
                + ", lamps " + (p.lights != null ? p.lights.count + ": " + p.lights.Where() : "none"));
        }

        /// <summary>
        /// Updates the station models. On planes whose stores are on the model, all are hidden.
        /// Otherwise only the loaded type's model shows, or an emptied launcher kept in emptyPod
        /// with no rounds. A loaded type with no model of its own shows any model of that station.
        /// </summary>
        private static void ShowBombs(Plane p) {
            for (int s = 0; s < p.vis.Length; s++) {
                bool shown = false;
                if (p.hideStores) {
                    foreach (KeyValuePair<int, Transform> kv in p.vis[s]) {
                        if (kv.Value != null && kv.Value.gameObject.activeSelf)
                            kv.Value.gameObject.SetActive(false);
                    }
                    continue;
                }
                foreach (KeyValuePair<int, Transform> kv in p.vis[s]) {
                    if (kv.Value == null)
                        continue;
                    bool on = p.slot[s] == kv.Key || p.slot[s] == 0 && s < p.emptyPod.Length && p.emptyPod[s] == kv.Key && kv.Key != 0;
                    kv.Value.gameObject.SetActive(on);
                    shown |= on;
                    if (on)
                        PodFill(kv.Value, p.slot[s] == kv.Key ? p.rounds[s] : 0);
                }
                if (!shown && p.slot[s] != 0) {
                    Transform t = p.Vis(s);
                    if (t != null)
                        t.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the first transform with that name, t itself included.
        /// </summary>
        public static Transform FindDeep(Transform t, string name) {
            if (t.name == name)
                return t;
            for (int i = 0; i < t.childCount; i++) {
                Transform found = FindDeep(t.GetChild(i), name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Stops the whistle and destroys the object; the caller removes the Bomb from the list.
        /// </summary>
        private static void Kill(Bomb b) {
            MzAirSnd.WhistleEnd(b.whistle);
            b.whistle = null;
            if (b.go != null)
                UnityEngine.Object.Destroy(b.go);
        }

        private void ClearBombs() {
            foreach (Bomb b in bombs) {
                if (b.go != null)
                    UnityEngine.Object.Destroy(b.go);
            }
            bombs.Clear();
        }

        /// <summary>
        /// Reads the store file, one line per entity in the form id=values. A single number is read
        /// as a count 0..2 of type 12 on two stations, filling the second station first. A list
        /// keeps values whose type part is known and zeroes the rest. A read failure logs a warning
        /// and keeps whatever was already read.
        /// </summary>
        private void LoadStore() {
            store = new Dictionary<int, int[]>();
            try {
                storePath = global::System.IO.Path.Combine(GameIO.GetSaveGameDir(), "PellavioF117_bombs.txt");
                if (!global::System.IO.File.Exists(storePath))
                    return;
                foreach (string line in global::System.IO.File.ReadAllLines(storePath)) {
                    string[] p = line.Split('=');
                    int id;
                    if (p.Length != 2 || !int.TryParse(p[0], out id))
                        continue;
                    string[] t = p[1].Split(',');
                    int ov;
                    if (t.Length == 1 && int.TryParse(t[0], out ov)) {
                        ov = Mathf.Clamp(ov, 0, 2);
                        store[id] = new int[] { ov >= 2 ? 12 : 0, ov >= 1 ? 12 : 0 };
                        continue;
                    }
                    int[] w = new int[t.Length];
                    for (int i = 0; i < t.Length; i++) {
                        int x;
                        w[i] = int.TryParse(t[i], out x) && Valid(x % 1000) != 0 ? x : 0;
                    }
                    store[id] = w;
                }
            } catch (Exception e) {
                Log.Warning("[PellavioAir] could not read the bomb store: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the type if the weapon table knows it, else 0.
        /// </summary>
        private static int Valid(int t) {
            return MzAirWeapons.Has(t) ? t : 0;
        }

        //  A slot saves what it is loaded with and how many rounds are in it.
        private void Save(Plane p) {
            if (store == null)
                return;
            // The value per station is type plus 1000 times rounds, so type 14 with 3 rounds saves
            // as 3014, and LoadStore splits it back. The whole file is rewritten from memory for
            // every plane each time.
            int[] w = new int[p.slot.Length];
            for (int i = 0; i < w.Length; i++)
                w[i] = p.slot[i] + 1000 * p.rounds[i];
            store[p.e.entityId] = w;
            try {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<int, int[]> kv in store)
                    lines.Add(kv.Key + "=" + string.Join(",", Array.ConvertAll(kv.Value, x => x.ToString())));
                if (storePath != null)
                    global::System.IO.File.WriteAllLines(storePath, lines.ToArray());
            } catch (Exception e) {
                Log.Warning("[PellavioAir] could not save the bomb store: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the reserve count of a type across bag, inventory and vehicle storage, cached
        /// for 0.5 s per vehicle. Errors count as 0.
        /// </summary>
        private static int Reserve(Plane p, EntityPlayerLocal player, int type) {
            if (Time.time - wHaveAt > 0.5f || wHaveFor != p.e.entityId) {
                wHave.Clear();
                wHaveAt = Time.time;
                wHaveFor = p.e.entityId;
            }
            int n;
            if (wHave.TryGetValue(type, out n))
                return n;
            n = 0;
            try {
                ItemValue iv = ItemClass.GetItem(ItemOf(type), false);
                if (iv != null && !iv.IsEmpty())
                    n = Have(p, player, iv);
            } catch {
            }
            wHave[type] = n;
            return n;
        }

        //  The vehicle's weapon table, with the gunner's own rows when the crewman is in the gunner's seat.
        public static void DrawWeaponTable(MzHudTables.Styles st, Rect bar, EntityVehicle v, int seat) {
            // Only the pilot's seat (0) and the gunner seat draw a table. Pilot rows list every
            // type with the pick lit. Guns show reserve rounds, and aimed guns held by a gunner
            // are dimmed. Stores show rounds when perLoad exceeds 1 and the station count
            // otherwise, plus any spare items.
            MzAirPlanes self = Instance;
            if (self == null || v == null || st == null)
                return;
            Plane p;
            if (!self.planes.TryGetValue(v.entityId, out p) || p.types == null || p.types.Length == 0 || p.e == null)
                return;
            EntityPlayerLocal player = null;
            try {
                player = GameManager.Instance.World.GetPrimaryPlayer();
            } catch {
            }
            if (player == null)
                return;
            bool pilot = seat == 0;
            bool gunner = p.gunSeat > 0 && seat == p.gunSeat;
            if (!pilot && !gunner)
                return;
            EntityMzPlane plane = p.e as EntityMzPlane;
            // A gunner cone of zero or more marks the aimed gun as belonging to the gunner's seat,
            // even when no one sits there.
            bool seatGun = plane != null && plane.gunnerCone >= 0f && p.gunSeat > 0;
            wRows.Clear();
            string title;
            if (pilot) {
                title = "Weapons   Left Alt select   R load";
                bool crew = CrewGun(p);
                foreach (int type in p.types) {
                    MzAirWeapon w = MzAirWeapons.Get(type);
                    if (w == null)
                        continue;
                    WRow row = new WRow { name = w.name, on = type == p.pick };
                    if (w.gun) {
                        if (w.aim && (crew || seatGun)) {
                            row.dim = true;
                            row.on = false;
                            row.count = seatGun ? "gunner's seat" : "gunner has it";
                        } else {
                            row.count = Reserve(p, player, type) + " rds";
                        }
                    } else {
                        int stations = 0;
                        int rounds = 0;
                        for (int s = 0; s < p.slot.Length; s++) {
                            if (p.slot[s] == type) {
                                stations++;
                                rounds += Mathf.Max(1, p.rounds[s]);
                            }
                        }
                        int spare = Reserve(p, player, type);
                        row.count = (w.perLoad > 1 ? rounds + " rds" : stations + " on") + (spare > 0 ? "  +" + spare : "");
                        row.dim = stations == 0 && spare == 0;
                    }
                    wRows.Add(row);
                }
            } else {
                title = "Gunner";
                MzAirWeapon gun = p.aimStation >= 0 ? MzAirWeapons.Get(p.slot[p.aimStation]) : null;
                if (gun != null)
                    wRows.Add(new WRow { name = gun.name, on = true, count = Reserve(p, player, gun.id) + " rds" });
                wRows.Add(new WRow { name = "Thermal picture", on = Thermal, count = "H" });
                // The helmet row is lit for view 0, and for view 1 when the plane has no sight
                // position.
                wRows.Add(new WRow { name = "Helmet sight", on = GunnerView == 0 || GunnerView == 1 && !p.gunSightSet, count = "L" });
                wRows.Add(new WRow { name = "Seat view", on = GunnerView == 1 && p.gunSightSet, count = "L" });
                wRows.Add(new WRow { name = "Outside view", on = GunnerView == 2, count = "L" });
            }
            if (wRows.Count == 0)
                return;
            float k = st.k;
            if (wGreen == null) {
                wGreen = new Texture2D(1, 1);
                wGreen.SetPixel(0, 0, new Color(0.25f, 0.92f, 0.38f, 1f));
                wGreen.Apply();
                wGreen.hideFlags = HideFlags.HideAndDontSave;
                wOff = new Texture2D(1, 1);
                wOff.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.45f));
                wOff.Apply();
                wOff.hideFlags = HideFlags.HideAndDontSave;
                wLine = new Texture2D(1, 1);
                wLine.SetPixel(0, 0, new Color(0.62f, 0.66f, 0.7f, 0.9f));
                wLine.Apply();
                wLine.hideFlags = HideFlags.HideAndDontSave;
            }
            if (wName == null || wName.fontSize != st.act.fontSize) {
                wName = new GUIStyle(st.act) { alignment = TextAnchor.MiddleLeft };
                wNameOn = new GUIStyle(st.key) { alignment = TextAnchor.MiddleLeft };
                wCount = new GUIStyle(st.act) { alignment = TextAnchor.MiddleRight };
                wTitle = new GUIStyle(st.title);
            }
            // Row and square sizes follow the font height. The panel is as wide as the widest name
            // and count plus padding, and at least 250·k.
            float lineH = Mathf.Ceil(wNameOn.CalcSize(new GUIContent("Ag")).y);
            float rowH = lineH + 9f * k;
            float box = Mathf.Round(lineH * 0.72f);
            float padX = 16f * k;
            float padY = 12f * k;
            float gapBox = 10f * k;
            float gapCount = 26f * k;
            float gapTitle = 10f * k;
            float nameW = 0f;
            float countW = 0f;
            foreach (WRow row in wRows) {
                nameW = Mathf.Max(nameW, wNameOn.CalcSize(new GUIContent(row.name)).x);
                countW = Mathf.Max(countW, wCount.CalcSize(new GUIContent(row.count ?? "")).x);
            }
            float titleH = wTitle.CalcSize(new GUIContent("Ag")).y;
            float width = Mathf.Max(Mathf.Max(wTitle.CalcSize(new GUIContent(title)).x, box + gapBox + nameW + gapCount + countW) + padX * 2f, 250f * k);
            float height = padY * 2f + titleH + gapTitle + wRows.Count * rowH;
            // The panel sits right of the bar, bottom-aligned. If that would run past the screen
            // edge, it moves above the bar, right-aligned to it.
            float x = bar.xMax + 8f * k;
            float y = bar.yMax - height;
            if (x + width > Screen.width - 8f * k) {
                x = bar.xMax - width;
                y = bar.y - height - 6f * k;
            }
            Rect panel = new Rect(x, y, width, height);
            GUI.Box(panel, GUIContent.none, st.box);
            GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width, Mathf.Max(1f, 2f * k)), st.texAccent);
            GUI.Label(new Rect(x + padX, y + padY, width - padX * 2f, titleH), title, wTitle);
            Color old = GUI.color;
            GUI.color = new Color(old.r, old.g, old.b, 0.35f);
            GUI.DrawTexture(new Rect(x + padX, Mathf.Round(y + padY + titleH + gapTitle * 0.45f), width - padX * 2f, Mathf.Max(1f, k)), wLine);
            GUI.color = old;
            float rowY = y + padY + titleH + gapTitle;
            foreach (WRow row in wRows) {
                Rect square = new Rect(x + padX, rowY + (rowH - box) * 0.5f, box, box);
                GUI.DrawTexture(square, row.on ? wGreen : wOff);
                float edge = Mathf.Max(1f, k);
                Texture2D edgeTex = row.on ? wGreen : wLine;
                GUI.DrawTexture(new Rect(square.x, square.y, square.width, edge), edgeTex);
                GUI.DrawTexture(new Rect(square.x, square.yMax - edge, square.width, edge), edgeTex);
                GUI.DrawTexture(new Rect(square.x, square.y, edge, square.height), edgeTex);
                GUI.DrawTexture(new Rect(square.xMax - edge, square.y, edge, square.height), edgeTex);
                Color before = GUI.color;
                if (row.dim)
                    GUI.color = new Color(before.r, before.g, before.b, 0.5f);
                GUI.Label(new Rect(square.xMax + gapBox, rowY, nameW + 4f, rowH), row.name, row.on ? wNameOn : wName);
                GUI.Label(new Rect(x + width - padX - countW - 2f, rowY, countW + 2f, rowH), row.count ?? "", wCount);
                GUI.color = before;
                rowY += rowH;
            }
        }

        /// <summary>
        /// Weapon state of one plane, kept in planes. The per-station arrays share one index. slot
        /// holds the loaded type (0 when empty) and rounds its remaining count. vis holds the
        /// shapes per type, allow the permitted types (null for any), at the station point in the
        /// model frame, and emptyPod a launcher type kept visible after emptying.
        /// </summary>
        public class Plane {
            public EntityVehicle e;
            public Transform bayL;
            public Transform bayR;
            public Transform body;
            /// <summary>
            /// Door opening from 0 to 1, its target, and the time after which Update lets the doors
            /// close.
            /// </summary>
            public float door;
            public float doorTarget;
            public float closeAt;
            public bool dropPending;
            public Transform bayL2;
            public Transform bayR2;
            public bool loading;
            public bool loadSound;
            public int loadSlot;
            public int loadType;
            public float loadEnd;
            public float loadTime;
            public bool hideStores;
            public float nextShot;
            /// <summary>
            /// Rotating counter that spreads multi-station gunfire; it only grows.
            /// </summary>
            public int gunTurn;
            public bool lased;
            /// <summary>
            /// Lased spot in world coordinates, that is, scene position plus Origin.position.
            /// </summary>
            public Vector3 laseWorld;
            /// <summary>
            /// Until this time a laser set by DroneRelease survives with nobody flying.
            /// </summary>
            public float remoteUntil;
            public MzAirLights lights;
            /// <summary>
            /// Last release point, in the station's parent frame.
            /// </summary>
            public Vector3 lastFrom;
            public Transform turret;
            /// <summary>
            /// Muzzle point in the turret's local space.
            /// </summary>
            public Vector3 turretMuzzle;
            public int turretType;
            public Vector3 gunSight;
            public bool gunSightSet;
            /// <summary>
            /// Whether gunLook came from the local gunner; TurretTick clamps such looks to the seat
            /// cone.
            /// </summary>
            public bool gunByCrew;
            /// <summary>
            /// gunNext is the time of the next gunner or ghost shot, gunSendAt the last gun packet
            /// time plus 0.1 s, and gunFired whether a shot happened since that packet.
            /// </summary>
            public float gunNext;
            public float gunSendAt;
            public bool gunFired;
            public Quaternion bayL0 = Quaternion.identity;
            public Quaternion bayR0 = Quaternion.identity;
            public Quaternion bayL20 = Quaternion.identity;
            public Quaternion bayR20 = Quaternion.identity;
            /// <summary>
            /// Picked weapon type; 12 until Attach sets the plane's first type.
            /// </summary>
            public int pick = 12;
            public int[] slot = new int[0];
            public Dictionary<int, Transform>[] vis = new Dictionary<int, Transform>[0];
            public int[] types = new int[0];
            public string tag = "";
            public int[] rounds = new int[0];
            public int[][] allow = new int[0][];
            public Vector3[] at = new Vector3[0];
            public int[] emptyPod = new int[0];
            /// <summary>
            /// Turret local rotation at rest, and the slewed gun direction as a rotation in the gun
            /// frame.
            /// </summary>
            public Quaternion turretRest = Quaternion.identity;
            public Quaternion turretNow = Quaternion.identity;
            public int turretStation = -1;
            /// <summary>
            /// Gunner seat index and the first aimable gun station; each is -1 when absent.
            /// </summary>
            public int gunSeat = -1;
            public int aimStation = -1;
            public Vector3 gunLook = Vector3.forward;
            public Vector3 gunSent = Vector3.forward;
            public Vector3 gunEye = new Vector3(0f, 2f, 2f);
            public Quaternion gunAxis = Quaternion.identity;
            /// <summary>
            /// Gunner cone in degrees; a value that is not positive means the weapon's aimCone
            /// applies.
            /// </summary>
            public float gunCone = -1f;
            /// <summary>
            /// Expiry times of the held look and of the remote fire window.
            /// </summary>
            public float gunLookUntil = -9f;
            public float gunFireUntil = -9f;
            /// <summary>
            /// Outside-view height and distance behind, set from the body's size in Attach.
            /// </summary>
            public float gunOutUp = 3f;
            public float gunOutBack = 14f;

            /// <summary>
            /// A null allow list accepts any type.
            /// </summary>
            public bool Fits(int s, int type) {
                return allow[s] == null || Array.IndexOf(allow[s], type) >= 0;
            }

            /// <summary>
            /// Searches from the last station down, so loads fill from the back while Next releases
            /// from the front.
            /// </summary>
            public int FreeFor(int type) {
                for (int i = slot.Length - 1; i >= 0; i--) {
                    if (slot[i] == 0 && Fits(i, type))
                        return i;
                }
                return -1;
            }

            /// <summary>
            /// Returns the station to fire for a type. A gun loaded on several stations alternates:
            /// gunTurn is masked to stay non-negative and taken modulo the count, so two stations
            /// give 0, 1, 0, 1 across calls, each call advancing it. A type that is not loaded
            /// falls back to Next on single-type planes and gives -1 otherwise.
            /// </summary>
            public int NextOf(int type) {
                int first = -1;
                int count = 0;
                for (int i = 0; i < slot.Length; i++) {
                    if (slot[i] == type) {
                        if (first < 0)
                            first = i;
                        count++;
                    }
                }
                if (count > 1) {
                    MzAirWeapon w = MzAirWeapons.Get(type);
                    if (w != null && w.gun) {
                        int turn = (gunTurn++ & int.MaxValue) % count;
                        for (int i = 0; i < slot.Length; i++) {
                            if (slot[i] == type && turn-- == 0)
                                return i;
                        }
                    }
                }
                if (first < 0)
                    return types.Length <= 1 ? Next : -1;
                return first;
            }

            /// <summary>
            /// Doors need both main hinges; the second pair is optional.
            /// </summary>
            public bool HasDoors {
                get { return bayL != null && bayR != null; }
            }

            /// <summary>
            /// Counts loaded stations, not rounds.
            /// </summary>
            public int Loaded {
                get {
                    int n = 0;
                    for (int i = 0; i < slot.Length; i++) {
                        if (slot[i] != 0)
                            n++;
                    }
                    return n;
                }
            }

            /// <summary>
            /// First loaded station, or -1 when all are empty.
            /// </summary>
            public int Next {
                get {
                    for (int i = 0; i < slot.Length; i++) {
                        if (slot[i] != 0)
                            return i;
                    }
                    return -1;
                }
            }

            /// <summary>
            /// Last empty station, or -1 when all are full.
            /// </summary>
            public int Free {
                get {
                    for (int i = slot.Length - 1; i >= 0; i--) {
                        if (slot[i] == 0)
                            return i;
                    }
                    return -1;
                }
            }

            /// <summary>
            /// Returns the shape for the station's loaded type, or any shape the station has, which
            /// also covers empty stations.
            /// </summary>
            public Transform Vis(int s) {
                if (s < 0 || s >= vis.Length)
                    return null;
                Transform t;
                if (vis[s].TryGetValue(slot[s], out t) && t != null)
                    return t;
                foreach (Transform any in vis[s].Values) {
                    if (any != null)
                        return any;
                }
                return null;
            }

            /// <summary>
            /// Returns the first station shape of that type anywhere on the plane.
            /// </summary>
            public Transform AnyVis(int type) {
                for (int i = 0; i < vis.Length; i++) {
                    Transform t;
                    if (vis[i].TryGetValue(type, out t) && t != null)
                        return t;
                }
                return null;
            }

            /// <summary>
            /// Joins the stations with slashes, using - for empty and xN for more than one round.
            /// Three stations holding A with 3 rounds, nothing, and B read A x3 / - / B.
            /// </summary>
            public string LoadText() {
                if (Loaded == 0)
                    return "empty";
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < slot.Length; i++) {
                    if (i > 0)
                        sb.Append(" / ");
                    sb.Append(slot[i] != 0 ? MzAirWeapons.NameOf(slot[i]) + (rounds[i] > 1 ? " x" + rounds[i] : "") : "-");
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// A store, round or ghost in flight. t is its age and owner the firing entity id (-1 for
        /// ghost gunfire). planeRb is the carrier whose colliders casts skip, and guide the plane
        /// whose laser it follows. fixLased and fixLase are the spot received with a ghost, round
        /// marks a gun round, and itemOver is an ammunition item used in its hit.
        /// </summary>
        private class Bomb {
            public GameObject go;
            public Vector3 v;
            public float t;
            public int owner;
            public int type;
            public Rigidbody planeRb;
            public Plane guide;
            public bool guiding;
            public bool ghost;
            public bool fixLased;
            public Vector3 fixLase;
            public AudioSource whistle;
            public Entity target;
            public string itemOver;
            public bool round;
            public Vector3 dir0;
            public TrailRenderer trail;
        }

        /// <summary>
        /// One marker: line renderers under go, the last computed point and whether it exists, and
        /// the frame of the last redraw, used to skip alternate frames.
        /// </summary>
        private class Mark {
            public GameObject go;
            public LineRenderer aim;
            public LineRenderer blast;
            public LineRenderer cross1;
            public LineRenderer cross2;
            public bool has;
            public Vector3 at;
            public int frame;
        }

        /// <summary>
        /// Launcher mesh copy with its submesh index, first index, indices per rocket and rocket
        /// count. shown starts at -1 so the first PodFill always applies.
        /// </summary>
        private class PodMesh {
            public Mesh mesh;
            public Transform t;
            public int sub;
            public int start;
            public int per;
            public int count;
            public int shown = -1;
        }
    }
}
