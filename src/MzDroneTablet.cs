/*
 * The player's tablet for the armed drone, the only way to command one (the drone refuses drive and
 * ride). Twice a second Update links the tablet to the player's own drone, or else to the nearest
 * drone standing on its stand within LinkRange. While the player is on foot and no window holds
 * the input, the link key (R) launches it or recalls it when it flies, the defend key (Left Alt)
 * turns its self-defence on and off, the held left mouse button restates Fire at the point looked
 * at, and the right mouse button orders a Strike there. A refusal comes back as the drone's own
 * text in a tooltip and in the log. OnGUI draws the linked drone's status lines in the add-on's
 * UI style. Patch only guards the one-time start: the tablet changes nothing in the game.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BriteNor
{
    /// <summary>
    /// Client component on PellavioAir. Everything it does goes through the drone's command
    /// surface (Launch, Recall, SetDefend, Fire, Strike) and its display members; every
    /// command is logged as "[PellavioDrone]".
    /// </summary>
    public class MzDroneTablet : MonoBehaviour
    {
        /// <summary>
        /// How near a drone on its stand must be to be taken when the player has none of their
        /// own. A drone the player owns is linked at any distance.
        /// </summary>
        private const float LinkRange = 50f;
        /// <summary>
        /// Reach of the look ray for Fire and Strike, the same as the plane's laser pod.
        /// </summary>
        private const float LookRange = 4000f;
        /// <summary>
        /// Seconds between searches for the drone to link to.
        /// </summary>
        private const float ScanEvery = 0.5f;

        /// <summary>
        /// Set before the attempt, so a second call does nothing.
        /// </summary>
        private static bool done;

        /// <summary>
        /// The linked drone, or null. A drone destroyed since the last search compares equal to
        /// null and is dropped by it.
        /// </summary>
        private EntityMzDrone drone;
        /// <summary>
        /// Entity id of the last drone linked, -1 for none, so a change of link is logged once.
        /// </summary>
        private int linkedId = -1;
        private float nextScan;
        // The local player's entity id, for telling the player's own drone from a free one.
        private int meId = -1;
        /// <summary>
        /// Set each frame by Update: the player is alive, on foot and linked. Input and OnGUI act
        /// only while it is set.
        /// </summary>
        private bool show;
        /// <summary>
        /// What StripCheck last said for the linked drone on its stand, read once a second since
        /// the check casts rays.
        /// </summary>
        private string strip = "";
        private float nextStrip;

        // ----------------------------------------------------------------- drawing
        private Texture2D bg;
        private Texture2D px;
        private GUIStyle box;
        private GUIStyle line;
        private GUIStyle head;
        private GUIStyle noteSt;
        private GUIStyle keys;
        private Color accent;
        /// <summary>
        /// MzUiStyle.Sig the styles were built for; a change rebuilds them.
        /// </summary>
        private string styledSig;
        private float uiK = 1f;

        /// <summary>
        /// Called once on clients from MzAirInit.InitMod. The tablet reads keys, mouse, camera and
        /// world each frame from its own component and installs nothing in the game, so this only
        /// guards the one-time start and announces the keys. A throw here would stop the rest of
        /// InitMod, so every error is caught and logged.
        /// </summary>
        public static void Patch()
        {
            if (done)
            {
                return;
            }
            done = true;
            try
            {
                Log.Out("[PellavioDrone] tablet on: " + MzKeys.Label(MzKeys.DroneLink, "R") + " launch / recall   "
                    + MzKeys.Label(MzKeys.DroneDefend, "Left Alt") + " auto defend   Left mouse fire   Right mouse strike"
                    + " (on foot, with your drone or one on its stand within " + LinkRange.ToString("F0") + " m)");
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioDrone] tablet off: " + e.Message);
            }
        }

        /// <summary>
        /// The keys line, with the link key's present job and the defence state. The key names are
        /// the player's bindings, or the defaults when none is bound yet.
        /// </summary>
        private static string KeyLine(bool flying, bool defend)
        {
            return MzKeys.Label(MzKeys.DroneLink, "R") + " " + (flying ? "recall" : "launch")
                + "   " + MzKeys.Label(MzKeys.DroneDefend, "Left Alt") + " auto defend " + (defend ? "(on)" : "(off)")
                + "   Left mouse fire   Right mouse strike";
        }

        private static string NameOf(EntityMzDrone d)
        {
            return d.EntityClass != null && d.EntityClass.entityClassName.Length > 0
                ? Localization.Get(d.EntityClass.entityClassName) : "Drone";
        }

        /// <summary>
        /// Shows a line to the player under the drone's name, as the drone's own notes are shown,
        /// and logs what happened.
        /// </summary>
        private static void Say(EntityPlayerLocal p, EntityMzDrone d, string shown, string logged)
        {
            GameManager.ShowTooltip(p, NameOf(d) + ": " + shown);
            Log.Out("[PellavioDrone] " + d.entityId + ": " + logged);
        }

        private void Update()
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            show = false;
            if (player == null)
            {
                // Leaving a world drops the link; the next world finds its own.
                drone = null;
                linkedId = -1;
                return;
            }
            meId = player.entityId;
            if (Time.time >= nextScan)
            {
                nextScan = Time.time + ScanEvery;
                Find(world, player);
            }
            EntityMzDrone d = drone;
            if (d == null)
            {
                return;
            }
            // The tablet is in the hands of a player on foot: in a seat the same keys belong to
            // the vehicle.
            show = !player.IsDead() && player.AttachedToEntity == null;
            if (!show)
            {
                return;
            }
            if (d.Flying)
            {
                strip = "";
            }
            else if (Time.time >= nextStrip)
            {
                nextStrip = Time.time + 1f;
                strip = d.StripCheck();
            }
            if (MzAirPlanes.UiBusy())
            {
                return;
            }
            if (MzIn.KeyDown(KeyCode.R, MzKeys.DroneLink))
            {
                Link(player, d);
            }
            if (MzIn.KeyDown(KeyCode.LeftAlt, MzKeys.DroneDefend))
            {
                // SetDefend saves the setting with the drone at once.
                d.SetDefend(!d.autoDefend);
                Say(player, d, "auto defend " + (d.autoDefend ? "on" : "off"), "auto defend " + (d.autoDefend ? "on" : "off") + " (tablet)");
            }
            if (MzIn.Mouse(0))
            {
                FireAt(player, d, MzIn.MouseDown(0));
            }
            if (MzIn.MouseDown(1))
            {
                StrikeAt(player, d);
            }
        }

        /// <summary>
        /// Links to the player's own drone, one out flying before one standing and the nearer
        /// before the farther, or else to the nearest drone on its stand within LinkRange.
        /// </summary>
        private void Find(World world, EntityPlayerLocal player)
        {
            EntityMzDrone mine = null;
            EntityMzDrone near = null;
            float mineRank = float.MaxValue;
            float nearDist = LinkRange;
            List<Entity> list = world.Entities.list;
            for (int i = 0; i < list.Count; i++)
            {
                EntityMzDrone d = list[i] as EntityMzDrone;
                if (d == null || d.IsDead())
                {
                    continue;
                }
                float dist = Vector3.Distance(d.position, player.position);
                if (d.ownerId == player.entityId)
                {
                    // A flying one ranks ahead of any standing one, whatever the distances.
                    float rank = d.Flying ? dist - 1e6f : dist;
                    if (rank < mineRank)
                    {
                        mineRank = rank;
                        mine = d;
                    }
                }
                else if (d.mode == EntityMzDrone.Mode.Parked && dist <= nearDist)
                {
                    nearDist = dist;
                    near = d;
                }
            }
            EntityMzDrone pick = mine != null ? mine : near;
            int id = pick != null ? pick.entityId : -1;
            if (id != linkedId)
            {
                if (pick != null)
                {
                    Log.Out("[PellavioDrone] " + id + ": tablet linked (" + (pick == mine ? "yours, " + pick.mode : "on its stand " + nearDist.ToString("F0") + " m away") + ")");
                }
                else
                {
                    Log.Out("[PellavioDrone] " + linkedId + ": tablet link lost");
                }
                linkedId = id;
                strip = "";
                nextStrip = 0f;
            }
            drone = pick;
        }

        /// <summary>
        /// The link key: launches a drone on its stand, or recalls one that flies. A refusal shows
        /// the drone's reason.
        /// </summary>
        private void Link(EntityPlayerLocal player, EntityMzDrone d)
        {
            if (d.Flying)
            {
                string why = d.Recall();
                if (why.Length > 0)
                {
                    Say(player, d, why, "recall refused: " + why);
                }
                else
                {
                    Say(player, d, "coming home to its stand", "recalled (tablet)");
                }
                return;
            }
            string no = d.Launch(player);
            if (no.Length > 0)
            {
                Say(player, d, no, "launch refused: " + no);
                return;
            }
            // The search runs again at once, so the drone now counts as the player's own.
            nextScan = 0f;
            Say(player, d, "taking off (" + MzKeys.Label(MzKeys.DroneLink, "R") + " recalls it)", "launched by " + player.entityId + " (tablet)");
        }

        /// <summary>
        /// Fire held: the point looked at is restated every frame, since each Fire lasts 0.35 s. A
        /// refusal or an empty look is told only on the press, not on every held frame.
        /// </summary>
        private void FireAt(EntityPlayerLocal player, EntityMzDrone d, bool press)
        {
            Vector3 at;
            if (!LookAt(player, d, out at))
            {
                if (press)
                {
                    Say(player, d, "nothing to aim at there (within " + (LookRange / 1000f).ToString("0") + " km)", "fire: nothing looked at");
                }
                return;
            }
            string why = d.Fire(at);
            if (!press)
            {
                return;
            }
            if (why.Length > 0)
            {
                Say(player, d, why, "fire refused: " + why);
            }
            else
            {
                Log.Out("[PellavioDrone] " + d.entityId + ": fire at " + at.ToString("F0") + " (tablet)");
            }
        }

        /// <summary>
        /// The other mouse button: a missile attack on the point looked at.
        /// </summary>
        private void StrikeAt(EntityPlayerLocal player, EntityMzDrone d)
        {
            Vector3 at;
            if (!LookAt(player, d, out at))
            {
                Say(player, d, "nothing to mark there (within " + (LookRange / 1000f).ToString("0") + " km)", "strike: nothing looked at");
                return;
            }
            string why = d.Strike(at);
            if (why.Length > 0)
            {
                Say(player, d, why, "strike refused: " + why);
                return;
            }
            Say(player, d, "missile strike ordered " + Vector3.Distance(player.position, at).ToString("F0") + " m from you",
                "strike ordered at " + at.ToString("F0") + " (tablet)");
        }

        /// <summary>
        /// The world point under the middle of the player's view: the nearest hit of a ray from
        /// the camera that is neither the player nor the drone, else the ground found by marching
        /// the ray. Scene points get Origin.position added, as the drone's commands take world
        /// points.
        /// </summary>
        private static bool LookAt(EntityPlayerLocal player, EntityMzDrone d, out Vector3 world)
        {
            world = Vector3.zero;
            Camera cam = player.playerCamera != null ? player.playerCamera : Camera.main;
            if (cam == null)
            {
                return false;
            }
            Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            bool found = false;
            float best = float.MaxValue;
            Vector3 at = Vector3.zero;
            foreach (RaycastHit h in Physics.RaycastAll(ray.origin, ray.direction, LookRange, -5, QueryTriggerInteraction.Ignore))
            {
                Collider c = h.collider;
                if (c == null)
                {
                    continue;
                }
                // The player's own body and the drone itself are looked through.
                Entity en = c.GetComponentInParent<Entity>();
                if (en != null && (en == player || en == d))
                {
                    continue;
                }
                if (h.distance < best)
                {
                    best = h.distance;
                    at = h.point;
                    found = true;
                }
            }
            float dist;
            if (!found && !MzAirGround.March(ray.origin, ray.direction, LookRange, out at, out dist))
            {
                return false;
            }
            world = at + Origin.position;
            return true;
        }

        /// <summary>
        /// Builds the styles from the shared UI style, or the add-on's defaults without it, and
        /// rebuilds them when MzUiStyle.Sig changes.
        /// </summary>
        private void Styles()
        {
            MzUiStyle.Refresh();
            if (box != null && styledSig != MzUiStyle.Sig)
            {
                if (bg != null)
                {
                    Destroy(bg);
                }
                box = null;
            }
            if (box != null)
            {
                return;
            }
            bool hered = MzUiStyle.Present;
            uiK = hered ? MzUiStyle.K : 1f;
            styledSig = MzUiStyle.Sig;
            Color panel = hered ? MzUiStyle.Panel : new Color(0.05f, 0.06f, 0.07f, 0.62f);
            Color text = hered ? MzUiStyle.Text : new Color(0.92f, 0.93f, 0.95f, 1f);
            Color muted = hered ? MzUiStyle.Muted : new Color(0.72f, 0.75f, 0.78f, 1f);
            accent = hered ? MzUiStyle.Accent : new Color(1f, 0.71f, 0.24f, 1f);
            bg = new Texture2D(1, 1);
            bg.SetPixel(0, 0, panel);
            bg.Apply();
            box = new GUIStyle { normal = { background = bg } };
            line = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt((hered ? 18 : 13) * uiK), alignment = TextAnchor.MiddleLeft, wordWrap = false };
            if (hered && MzUiStyle.Font != null)
            {
                line.font = MzUiStyle.Font;
            }
            line.normal.textColor = text;
            head = new GUIStyle(line) { fontStyle = FontStyle.Bold };
            head.normal.textColor = accent;
            noteSt = new GUIStyle(line);
            noteSt.normal.textColor = accent;
            keys = new GUIStyle(line) { fontSize = Mathf.RoundToInt((hered ? 16 : 11) * uiK) };
            keys.normal.textColor = muted;
            if (px == null)
            {
                px = new Texture2D(1, 1);
                px.SetPixel(0, 0, Color.white);
                px.Apply();
            }
        }

        /// <summary>
        /// The linked drone's status in a plate on the left: name, fuel bar, flight state, gun,
        /// missiles, the strip while it stands, its last note and the keys. Nothing is drawn while
        /// a modal window is open or the HUD is off.
        /// </summary>
        private void OnGUI()
        {
            EntityMzDrone d = drone;
            if (!show || d == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            if (ui != null && ui.windowManager != null && (ui.windowManager.IsModalWindowOpen() || !ui.windowManager.IsHUDEnabled()))
            {
                return;
            }
            Styles();
            // Status carries the note at its end; the note gets a line of its own here.
            string note = d.NoteNow;
            string status = d.Status();
            if (note.Length > 0 && status.EndsWith(" (" + note + ")"))
            {
                status = status.Substring(0, status.Length - note.Length - 3);
            }
            List<string> text = new List<string>();
            List<GUIStyle> style = new List<GUIStyle>();
            text.Add(NameOf(d) + " #" + d.entityId + (d.ownerId == meId ? "" : ", on its stand near you"));
            style.Add(head);
            text.Add(status);
            style.Add(line);
            text.Add("Cannon " + (d.GunReady ? "ready" : "stowed") + ": " + d.GunText());
            style.Add(line);
            text.Add("Missiles on its rails: " + d.Missiles + (d.strike ? " (strike ordered)" : ""));
            style.Add(line);
            if (!d.Flying)
            {
                text.Add("Strip: " + (strip.Length == 0 ? "clear for take-off" : strip));
                style.Add(line);
            }
            if (note.Length > 0)
            {
                text.Add(note);
                style.Add(noteSt);
            }
            text.Add(KeyLine(d.Flying, d.autoDefend));
            style.Add(keys);

            float pad = 10f * uiK;
            float barH = Mathf.Max(2f, Mathf.Round(4f * uiK));
            float w = 0f;
            float h = 0f;
            Vector2[] size = new Vector2[text.Count];
            for (int i = 0; i < text.Count; i++)
            {
                size[i] = style[i].CalcSize(new GUIContent(text[i]));
                w = Mathf.Max(w, size[i].x);
                h += size[i].y;
            }
            Rect plate = new Rect(16f * uiK, Screen.height * 0.28f, w + 2f * pad, h + barH + 4f * uiK + 2f * pad);
            GUI.Box(plate, GUIContent.none, box);
            float y = plate.y + pad;
            for (int i = 0; i < text.Count; i++)
            {
                GUI.Label(new Rect(plate.x + pad, y, w, size[i].y), text[i], style[i]);
                y += size[i].y;
                if (i == 0)
                {
                    // The fuel bar under the name, red once the drone would turn for home.
                    float fuel = Mathf.Clamp01(d.FuelShare);
                    GUI.color = fuel <= d.lowFuel ? new Color(1f, 0.35f, 0.3f, 1f) : accent;
                    GUI.DrawTexture(new Rect(plate.x + pad, y + 2f * uiK, w * fuel, barH), px);
                    GUI.color = Color.white;
                    y += barH + 4f * uiK;
                }
            }
        }

        private void OnDestroy()
        {
            if (bg != null)
            {
                Destroy(bg);
            }
            if (px != null)
            {
                Destroy(px);
            }
        }
    }
}
