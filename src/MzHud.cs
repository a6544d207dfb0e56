/*
 * Shows a seat table and control hints while the local player rides a vehicle whose class is in
 * the served set, and lets that rider change seats. Update runs each frame: it finds the player's
 * vehicle and seat, keeps the static look-to-steer flag off while a shooter is aboard, refreshes
 * occupant names and handles the seat key, where a tap moves to the next free seat and a hold
 * opens a picker. OnGUI reads the vehicle, seat, seat count and names that Update stored. It
 * builds its styles lazily, takes the control layout for the seat from mod text files or derives
 * one from a control line, and draws the table, messages and picker tip. LateUpdate clears the
 * flag again after the vehicle's own update, and OnDestroy puts the saved value back and frees the
 * textures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using InControl;

namespace BriteNor
{
    /// Seat HUD for the listed vehicle classes: seat table, control hints and seat swapping.
    public class MzHud : MonoBehaviour
    {
        /// <summary>
        /// Matched against the vehicle's entityClassName with the set's default comparer, so names
        /// must match exactly, case included.
        /// </summary>
        public HashSet<string> classes = new HashSet<string>();           // vehicle class names this HUD serves
        private EntityVehicle bike;
        /// <summary>
        /// slot stays -1 when the player is in no served vehicle; seats comes from
        /// GetAttachMaxCount and is never below 1.
        /// </summary>
        private int slot = -1, seats;                                     // local player's current seat
        /// <summary>
        /// One occupant label per seat, rebuilt in Update and read by OnGUI.
        /// </summary>
        private string[] names = new string[0];
        private float nextNames;
        /// <summary>
        /// guardOn is true while this HUD holds look-to-steer off; savedTurn is the value to put
        /// back when it lets go.
        /// </summary>
        private bool guardOn, savedTurn;
        private bool show;
        /// <summary>
        /// Compared with the vehicle's speed in MoveTo: at 2.5 the swap is refused, at 2.0 it goes
        /// ahead.
        /// </summary>
        private const float SwapMaxSpeed = 2f;

        void LateUpdate()
        {
            // Look-to-steer stays off for a shooter; set it again after the vehicle's own update.
            if (guardOn) EntityVehicle.isTurnTowardsLook = false;
        }

        /// <summary>
        /// Null until the first OnGUI call builds them in Styles, and rebuilt whenever the shared
        /// style signature changes.
        /// </summary>
        GUIStyle box, line, small, pick, pickOn, pickOff;
        Texture2D bg, bgOn;

        // Colours and font follow the shared UI style when present, built-in colours otherwise.
        string styledSig = "", accentHex = "ffb43c";
        /// <summary>
        /// Multiplies every font size, padding and offset; it is 1 when the shared style is absent.
        /// </summary>
        float uiK = 1f;

        string Controls
        {
            get { return MzCoreReg.ControlsFor(bike); }
        }

        // PellavioVehicle.txt panels.CLASS.SEAT=Title:key~action|key~action;Title2:... Read once, on first use.
        static Dictionary<string, List<KeyValuePair<string, string[][]>>> panelSet = null;
        /// <summary>
        /// Builds the cache from every loaded mod on the first call, then only does lookups. Each
        /// line whose key starts with "panels." is split on ';' into columns, each column on ':'
        /// into title and rows, and each row on '~' into key and action. For example
        /// "panels.Bike.1=Gun:LMB~fire|Z~auto" is stored under "Bike.1" as one column "Gun" with
        /// two rows. Columns without a title or a '~' row are dropped, and a later file overwrites
        /// an earlier one with the same key. Returns null when the seat has no layout, which sends
        /// OnGUI to its fallback.
        /// </summary>
        private static List<KeyValuePair<string, string[][]>> PanelsFor(string cls, int seat)
        {
            if (panelSet == null)
            {
                panelSet = new Dictionary<string, List<KeyValuePair<string, string[][]>>>(StringComparer.Ordinal);
                foreach (Mod m in ModManager.GetLoadedMods())
                {
                    // An error in one mod's file logs a warning and the loop moves on; layouts
                    // already stored from that file stay in the cache.
                    try
                    {
                        if (m == null || string.IsNullOrEmpty(m.Path)) continue;
                        string f = System.IO.Path.Combine(m.Path, "PellavioVehicle.txt");
                        if (!System.IO.File.Exists(f)) continue;
                        foreach (string ln in System.IO.File.ReadAllLines(f))
                        {
                            int e = ln.IndexOf('=');
                            // Skips lines with no '=' and lines whose key would be empty.
                            if (e <= 0) continue;
                            string k = ln.Substring(0, e).Trim();
                            if (!k.StartsWith("panels.")) continue;
                            List<KeyValuePair<string, string[][]>> cols = new List<KeyValuePair<string, string[][]>>();
                            foreach (string col in ln.Substring(e + 1).Split(';'))
                            {
                                int br = col.IndexOf(':');
                                if (br <= 0) continue;
                                List<string[]> rows = new List<string[]>();
                                foreach (string row in col.Substring(br + 1).Split('|'))
                                {
                                    int ti = row.IndexOf('~');
                                    if (ti >= 0) rows.Add(new string[] { row.Substring(0, ti).Trim(), row.Substring(ti + 1).Trim() });
                                }
                                if (rows.Count > 0) cols.Add(new KeyValuePair<string, string[][]>(col.Substring(0, br).Trim(), rows.ToArray()));
                            }
                            // Substring(7) removes the "panels." prefix, leaving "CLASS.SEAT" as
                            // the lookup key.
                            if (cols.Count > 0) panelSet[k.Substring(7)] = cols;
                        }
                    }
                    catch (Exception ex) { Log.Warning("[PellavioCam:Core] panels in " + (m != null ? m.Name : "?") + ": " + ex.Message); }
                }
                Log.Out("[PellavioCam:Core] control panels: " + panelSet.Count + " seat layouts");
            }
            List<KeyValuePair<string, string[][]>> pn;
            return panelSet.TryGetValue(cls + "." + seat, out pn) ? pn : null;
        }

        // One box per panel, side by side at the bottom, scaled down to fit the screen; the seat line sits above.
        GUIStyle pTitle, pKey, pAct;
        /// <summary>
        /// Sizes each panel as the wider of its title and its key column plus action column, plus
        /// padding on both sides. All panels share one height, set by the panel with the most rows.
        /// When the row is wider than the screen less 40 pixels, everything is scaled about the
        /// bottom centre: a screen 1920 wide and a total of 2380 give 1880/2380, about 0.79.
        /// Returns the seat line's rectangle as laid out before scaling.
        /// </summary>
        Rect DrawPanels(List<KeyValuePair<string, string[][]>> pn, string seatsText)
        {
            // Built once. Styles sets pTitle back to null when the shared style changes, so these
            // are rebuilt with the new sizes.
            if (pTitle == null)
            {
                bool hered = MzUiStyle.Present; int pf = Mathf.RoundToInt((hered ? 18 : 12) * uiK);
                pTitle = new GUIStyle(line){ fontSize = pf, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                pTitle.normal.textColor = hered ? MzUiStyle.Accent : new Color(1f, 0.71f, 0.24f, 1f);
                pKey = new GUIStyle(small){ fontSize = pf, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
                pKey.normal.textColor = hered ? MzUiStyle.Text : new Color(0.95f, 0.96f, 0.98f, 1f);
                pAct = new GUIStyle(small){ fontSize = pf, alignment = TextAnchor.MiddleLeft };
            }
            float rowH = (MzUiStyle.Present ? 24 : 17) * uiK, gap = 8 * uiK, pad = 10 * uiK;
            float[] widths = new float[pn.Count], keyW = new float[pn.Count];
            int maxRows = 0;
            for (int i = 0; i < pn.Count; i++)
            {
                float kw = 0, aw = 0;
                foreach (string[] row in pn[i].Value)
                {
                    kw = Mathf.Max(kw, pKey.CalcSize(new GUIContent(row[0])).x);
                    // Measured after Fill, so the on/off text in place of a placeholder counts
                    // toward the width.
                    aw = Mathf.Max(aw, pAct.CalcSize(new GUIContent(Fill(row[1]))).x);
                }
                keyW[i] = kw;
                widths[i] = Mathf.Max(pTitle.CalcSize(new GUIContent(pn[i].Key)).x, kw + 10 * uiK + aw) + pad * 2;
                maxRows = Mathf.Max(maxRows, pn[i].Value.Length);
            }
            float headH = (MzUiStyle.Present ? 26 : 22) * uiK;
            float h = headH + maxRows * rowH + 8 * uiK;
            // Adds each width and one gap, then takes back the gap after the last panel.
            float total = 0; foreach (float w in widths) total += w + gap; total -= gap;
            float sc = total > Screen.width - 40 ? (Screen.width - 40) / total : 1f;
            // The matrix is saved here and restored before returning, so the scaling does not
            // carry over into later GUI calls.
            Matrix4x4 m = GUI.matrix;
            GUIUtility.ScaleAroundPivot(new Vector2(sc, sc), new Vector2(Screen.width * 0.5f, Screen.height - 12 * uiK));
            // Placed as if unscaled; because the pivot is the bottom centre, the scaled row stays
            // centred and on the bottom edge.
            float x = (Screen.width - total) * 0.5f, y = Screen.height - 12 * uiK - h;
            for (int i = 0; i < pn.Count; i++)
            {
                Rect pr = new Rect(x, y, widths[i], h);
                GUI.Box(pr, GUIContent.none, box);
                GUI.Label(new Rect(pr.x + pad, pr.y + 4 * uiK, pr.width - pad * 2, headH - 4 * uiK), pn[i].Key, pTitle);
                float ry = pr.y + headH + 2 * uiK;
                for (int r = 0; r < pn[i].Value.Length; r++, ry += rowH)
                {
                    GUI.Label(new Rect(pr.x + pad, ry, keyW[i], rowH), pn[i].Value[r][0], pKey);
                    GUI.Label(new Rect(pr.x + pad + keyW[i] + 10 * uiK, ry, pr.width - keyW[i] - pad * 2 - 10 * uiK, rowH), Fill(pn[i].Value[r][1]), pAct);
                }
                x += widths[i] + gap;
            }
            // Seat line on top of the panels.
            Vector2 sz = line.CalcSize(new GUIContent(seatsText));
            Rect sr = new Rect((Screen.width - sz.x - 24 * uiK) * 0.5f, y - sz.y - 18 * uiK, sz.x + 24 * uiK, sz.y + 10 * uiK);
            GUI.Box(sr, GUIContent.none, box);
            GUI.Label(sr, seatsText, line);
            GUI.matrix = m;
            return sr;
        }

        // {auto} and {smokeauto} in a panel line show whether that auto mode is on.
        string Fill(string s)
        {
            // Returns the string unchanged when it has no '{'. Otherwise each placeholder becomes
            // a green "on" or a plain "off".
            return s.IndexOf('{') < 0 ? s : s.Replace("{auto}", MzTurret.AutoOn(bike) ? "<color=#7CFC7C>on</color>" : "off")
                .Replace("{smokeauto}", MzDischarger.AutoOn(bike) ? "<color=#7CFC7C>on</color>" : "off");
        }

        void Update()
        {
            // Cleared first, so every early return below leaves the HUD hidden for this frame.
            show = false;
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal p = w != null ? w.GetPrimaryPlayer() : null;
            EntityVehicle v = null; int s = -1;
            if (p != null && p.AttachedToEntity is EntityVehicle && ((EntityVehicle)p.AttachedToEntity).EntityClass != null
                && classes.Contains(((EntityVehicle)p.AttachedToEntity).EntityClass.entityClassName))
            {
                v = (EntityVehicle)p.AttachedToEntity;
                s = v.FindAttachSlot(p);
            }
            // Any seat other than the first counts as a shooter's seat, and so does the first seat
            // when IsGunner says so for it.
            bool shooter = v != null && (s >= 1 || MzTurret.IsGunner(v, s));
            // Look-to-steer is kept off every frame while a shooter sits in a vehicle.
            // Saved once, put back when the shooter gets out.
            if (shooter && !guardOn)
            {
                // Saved only on the switch from off to on; saving every frame would overwrite the
                // player's setting with the false written here.
                savedTurn = EntityVehicle.isTurnTowardsLook;
                EntityVehicle.isTurnTowardsLook = false;
                guardOn = true;
                Log.Out("[PellavioHud:Core] seat " + (s + 1) + " on " + v.EntityClass.entityClassName + ": look-to-steer off while in seat " + (s + 1));
            }
            else if (!shooter && guardOn)
            {
                EntityVehicle.isTurnTowardsLook = savedTurn;
                guardOn = false;
            }
            else if (guardOn)
            {
                // Written again each frame in case something else sets the flag while the shooter
                // is still seated.
                EntityVehicle.isTurnTowardsLook = false;
            }
            // Stored before the early return, so OnGUI sees a null vehicle once the player gets
            // out.
            bike = v; slot = s;
            if (v == null) return;
            seats = 1;
            // If the count cannot be read, the value stays at 1, which turns off seat input
            // further down.
            try { seats = Mathf.Max(1, v.GetAttachMaxCount()); } catch { }
            // Refreshed every half second, or at once when the seat count changes. A seat shows
            // "free", a player's display name, a living entity's name, or "taken".
            if (Time.time >= nextNames || names.Length != seats)
            {
                nextNames = Time.time + 0.5f; names = new string[seats];
                for (int i = 0; i < seats; i++)
                {
                    Entity at = null; try { at = v.GetAttached(i); } catch { }
                    names[i] = at == null ? "free"
                        : (at as EntityPlayer) != null && !string.IsNullOrEmpty(((EntityPlayer)at).PlayerDisplayName) ? ((EntityPlayer)at).PlayerDisplayName
                        : at is EntityAlive ? ((EntityAlive)at).EntityName : "taken";
                }
            }
            // A modal window open: no HUD and no seat input.
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(p);
            bool idle = ui != null && ui.windowManager != null && ui.windowManager.IsModalWindowOpen();
            // The HUD is shown while no modal window is open and the HUD is enabled; a missing UI
            // or window manager also counts as shown.
            show = !idle && (ui == null || ui.windowManager == null || ui.windowManager.IsHUDEnabled());
            // Cancels any press and any picker, so releasing the key after a modal window closes,
            // or during lean, moves nobody.
            if (idle || seats < 2 || MzLean.Active) { rDown = -1f; picking = false; return; }
            if (MzIn.KeyDown(KeyCode.R, MzKeys.Seat)) { rDown = Time.time; picking = false; }
            // After 0.3 s of holding, the picker opens on the next free seat forward, or on the
            // player's own seat when all others are taken.
            if (rDown >= 0 && !picking && MzIn.Key(KeyCode.R, MzKeys.Seat) && Time.time - rDown >= HoldTime)
            {
                picking = true; pickSel = NextFree(v, s, +1); if (pickSel < 0) pickSel = s;
            }
            if (picking)
            {
                // A/D, W/S, the arrows or the wheel move the frame, wrapping round the seats.
                int step = 0;
                if (MzIn.KeyDown(KeyCode.D, MzKeys.GameRight) || Input.GetKeyDown(KeyCode.RightArrow) || MzIn.KeyDown(KeyCode.S, MzKeys.GameBack) || Input.GetKeyDown(KeyCode.DownArrow)) step = +1;
                // Checked after the forward keys, so pressing both directions in one frame steps
                // back; a wheel movement overrides the keys.
                if (MzIn.KeyDown(KeyCode.A, MzKeys.GameLeft) || Input.GetKeyDown(KeyCode.LeftArrow) || MzIn.KeyDown(KeyCode.W, MzKeys.GameFwd) || Input.GetKeyDown(KeyCode.UpArrow)) step = -1;
                float sw = Input.GetAxis("Mouse ScrollWheel");
                if (sw < -0.01f) step = +1; else if (sw > 0.01f) step = -1;
                // Wraps both ways: with 4 seats, stepping back from seat 0 gives (0 - 1 + 4) % 4 =
                // 3.
                if (step != 0) pickSel = (pickSel + step + seats) % seats;
                // Keys 1 to 9 jump to seats 0 to 8; seats beyond the ninth can only be reached by
                // stepping.
                for (int i = 0; i < seats && i < 9; i++) if (Input.GetKeyDown(KeyCode.Alpha1 + i)) pickSel = i;
                // Setting rDown to -1 makes the coming release do nothing.
                if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { picking = false; rDown = -1f; }
            }
            // Uses the bound action's release when a Seat binding exists, and the raw R key-up
            // otherwise.
            if (rDown >= 0 && (MzKeys.Seat != null && MzKeys.Seat.WasReleased || (MzKeys.Seat == null && Input.GetKeyUp(KeyCode.R))))
            {
                // A release with the picker open moves to the chosen seat; a plain tap moves to
                // the next free seat.
                if (picking) { if (pickSel != s) MoveTo(p, v, s, pickSel); }
                else if (!(v is EntityMzPlane)) // on planes only the held pick changes seats
                {
                    int nf = NextFree(v, s, +1);
                    if (nf >= 0) MoveTo(p, v, s, nf); else Note("no free seat");
                }
                picking = false; rDown = -1f;
            }
        }

        /// <summary>
        /// Walks the other seats in direction dir, wrapping, and never tests seat s itself. The
        /// double modulo keeps the index non-negative going backward: with 3 seats, s = 0 and dir =
        /// -1, the first index is ((0 - 1) % 3 + 3) % 3 = 2. A seat whose occupant cannot be read
        /// counts as free. Returns -1 when every other seat is taken.
        /// </summary>
        int NextFree(EntityVehicle v, int s, int dir)
        {
            for (int k = 1; k < seats; k++) { int i = ((s + dir * k) % seats + seats) % seats;
                Entity at = null; try { at = v.GetAttached(i); } catch {}
                if (at == null) return i; }
            return -1;
        }

        /// <summary>
        /// A name from the registry wins; otherwise the fallbacks are Gunner, then Passenger for
        /// seat 1, Driver for seat 0, and Rear with a count for the rest.
        /// </summary>
        string SeatName(int i) { string n = MzCoreReg.SeatNameFor(bike, i); return n != null ? n : MzTurret.IsGunner(bike, i) ? "Gunner" : i == 1 ? "Passenger" : i == 0 ? "Driver" : "Rear " + (i - 1); }

        // Short message above the seat table, shown for two seconds.
        void Note(string m) { pickMsg = m; pickMsgUntil = Time.time + 2f; }

        /// <summary>
        /// Checks run in order: a valid target other than the current seat, the target unoccupied,
        /// a plane on the ground, then speed at or under SwapMaxSpeed. Each refusal shows a note.
        /// If the speed cannot be read it counts as 0 and the swap goes ahead. After these checks
        /// the player detaches, is attached to the target seat and the MzSeatIk.Again coroutine is
        /// started.
        /// </summary>
        void MoveTo(EntityPlayerLocal p, EntityVehicle v, int s, int t)
        {
            if (p == null || t < 0 || t >= seats || t == s) return;
            Entity at = null; try { at = v.GetAttached(t); } catch {}
            if (at != null) { Note("seat " + (t + 1) + " is taken"); return; }
            float spd = 0; try { spd = v.GetVelocityPerSecond().magnitude; } catch {}
            if (v is EntityMzPlane && !((EntityMzPlane)v).OnGround) { Note("land to change seats"); return; } // no seat change in the air
            if (spd > SwapMaxSpeed) { Note("stop to change seats"); Log.Out("PellavioHud:Core seat swap refused: moving " + spd.ToString("F1") + " m/s"); return; }
            // Detaches first, then starts the attach to seat t.
            p.SendDetach(); p.StartAttachToEntity(v, t);
            StartCoroutine(MzSeatIk.Again(p, v, t));
            Log.Out("PellavioHud:Core seat swap on " + v.EntityClass.entityClassName + ": seat " + (s + 1) + " -> " + (t + 1));
        }

        /// <summary>
        /// Also called every OnGUI pass. When the shared style signature has changed, it destroys
        /// both textures so they do not pile up and clears box, pTitle and tst so that every style
        /// built from them is rebuilt.
        /// </summary>
        void Styles()
        {
            MzUiStyle.Refresh(); // rebuild the styles when the shared style changes
            if (box != null && styledSig != MzUiStyle.Sig)
            {
                if (bg != null) Destroy(bg); if (bgOn != null) Destroy(bgOn);
                box = null; pTitle = null; tst = null;
            }
            if (box != null) return;
            bool hered = MzUiStyle.Present;
            uiK = hered ? MzUiStyle.K : 1f;
            styledSig = MzUiStyle.Sig;
            Color panel = hered ? MzUiStyle.Panel : new Color(0.05f, 0.06f, 0.07f, 0.62f);
            Color text = hered ? MzUiStyle.Text : new Color(0.92f, 0.93f, 0.95f, 1f);
            Color muted = hered ? MzUiStyle.Muted : new Color(0.72f, 0.75f, 0.78f, 1f);
            Color accent = hered ? MzUiStyle.Accent : new Color(1f, 0.71f, 0.24f, 1f);
            Color ground = hered ? MzUiStyle.Ground : new Color(0.08f, 0.08f, 0.09f, 1f);
            accentHex = MzUiStyle.Hex(accent);
            // A 1x1 texture filled with one colour serves as a solid box background.
            bg = new Texture2D(1, 1); bg.SetPixel(0, 0, panel); bg.Apply();
            box = new GUIStyle { normal = { background = bg }, padding = new RectOffset(Mathf.RoundToInt(12 * uiK), Mathf.RoundToInt(12 * uiK), Mathf.RoundToInt(6 * uiK), Mathf.RoundToInt(6 * uiK)) };
            line = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt((hered ? 20 : 13) * uiK), alignment = TextAnchor.MiddleCenter, richText = true, wordWrap = false };
            if (hered && MzUiStyle.Font != null) line.font = MzUiStyle.Font;
            line.normal.textColor = text;
            small = new GUIStyle(line) { fontSize = Mathf.RoundToInt((hered ? 18 : 11) * uiK) };
            small.normal.textColor = muted;
            bgOn = new Texture2D(1, 1); bgOn.SetPixel(0, 0, hered ? accent : new Color(1f, 0.71f, 0.24f, 0.85f)); bgOn.Apply();
            pick = new GUIStyle(line) { fontSize = Mathf.RoundToInt((hered ? 20 : 14) * uiK), padding = new RectOffset(Mathf.RoundToInt(14 * uiK), Mathf.RoundToInt(14 * uiK), Mathf.RoundToInt(7 * uiK), Mathf.RoundToInt(7 * uiK)) };
            // The style for the picker's highlighted seat: accent background, ground-coloured bold
            // text.
            pickOn = new GUIStyle(pick) { normal = { background = bgOn, textColor = ground }, fontStyle = FontStyle.Bold };
            pickOff = new GUIStyle(pick);
            pickOff.normal.textColor = hered ? new Color(muted.r, muted.g, muted.b, 0.7f) : new Color(0.55f, 0.57f, 0.6f, 1f);
        }

        /// <summary>
        /// -1 while no seat key press is in progress; otherwise the time the key went down.
        /// </summary>
        float rDown = -1f;
        Texture2D bgCell;
        MzHudTables.Styles tst;
        /// <summary>
        /// Draws only during Layout and Repaint events, and only while Update has set show and
        /// stored a vehicle.
        /// </summary>
        void OnGUI()
        {
            if (!show || bike == null || Event.current.type != EventType.Repaint && Event.current.type != EventType.Layout) return;
            Styles();
            // Built after Styles so it uses the current box, fonts and uiK; Styles sets it back to
            // null when the shared style changes.
            if (tst == null)
            {
                bool hr = MzUiStyle.Present;
                Color tx = hr ? MzUiStyle.Text : new Color(0.92f, 0.93f, 0.95f, 1f), mu = hr ? MzUiStyle.Muted : new Color(0.72f, 0.75f, 0.78f, 1f),
                      ac = hr ? MzUiStyle.Accent : new Color(1f, 0.71f, 0.24f, 1f), gr = hr ? MzUiStyle.Ground : new Color(0.08f, 0.08f, 0.09f, 1f);
                if (bgCell == null) { bgCell = new Texture2D(1, 1); bgCell.SetPixel(0, 0, new Color(1f, 1f, 1f, 0.05f)); bgCell.Apply(); }
                tst = MzHudTables.Make(box, line, small, tx, mu, ac, gr, bgOn, bgCell, uiK, hr, accentHex);
            }
            // With a single seat the swap hint is removed; this only works when the text matches
            // exactly.
            string shown = seats > 1 ? Controls : Controls.Replace("   R swap seat (hold: pick)", "");
            List<KeyValuePair<string, string[][]>> pn = bike != null && bike.EntityClass != null ? PanelsFor(bike.EntityClass.entityClassName, slot) : null;
            if (pn == null) // no panel layout for this seat: build the control line and derive panels from it
            {
                // For the driver of a turret vehicle, the auto-turret and get-out entries are
                // moved to the end, and the turret entry now shows its on/off state.
                if (MzTurret.HasTurret(bike) && slot == 0) shown = shown.Replace("   Z auto turret", "").Replace("   E get out", "") + "   Z auto turret " + (MzTurret.AutoOn(bike) ? "(on)" : "(off)") + "   E get out";
                MzTurretCfg gc = MzTurret.HasTurret(bike) ? MzTurret.CfgForSeat(bike, slot) : null;
                // A seat with its own turret settings gets a full gunner line in place of the
                // registered one, with the coax entry only when that turret has one.
                if (gc != null && slot != 0) shown = "Mouse aim   Left mouse fire" + (gc.HasCoax ? "   Right mouse coax MG" : "") + "   Z auto turret " + (MzTurret.AutoOnSeat(bike, slot) ? "(on)" : "(off)") + "   Left Alt ammo   L sight / behind turret" + (seats > 1 ? "   R swap seat (hold: pick)" : "") + "   E get out";
                else if (slot >= 1) shown = MzLean.Active ? "Left / right mouse fire / aim   R reload   1-0 toolbelt   V lean back in" : "L camera" + (seats > 1 ? "   R swap seat (hold: pick)" : "") + (MzLean.Possible ? "   V lean out and shoot" : "") + "   E get out";
                // The grenade entries go to the driver or the main gunner and are placed just
                // before get out.
                if (MzDischarger.Has(bike)) { if (slot == 0 || MzTurret.IsMainGunner(bike, slot)) shown = shown.Replace("   E get out", "") + "   G grenades   H grenade type   J auto grenades " + (MzDischarger.AutoOn(bike) ? "(on)" : "(off)") + "   E get out"; }
                pn = MzHudTables.AutoPanels(shown);
            }
            // Bounded by names.Length as well, so the loop cannot read past the names array.
            int n = Mathf.Min(seats, names.Length);
            string[] nm = new string[n], nmN = new string[n]; for (int i = 0; i < n; i++) { nm[i] = SeatName(i); nmN[i] = names[i]; }
            // The returned rectangle is the anchor used to place the weapon table, the note and
            // the picker tip.
            Rect r = MzHudTables.Draw(tst, nm, nmN, slot, picking ? pickSel : -1, pn, Fill);
            // An error while drawing the weapon table is swallowed so that the rest of the HUD
            // still draws.
            try { MzAirPlanes.DrawWeaponTable(tst, r, bike, slot); } catch { }
            if (pickMsg != null && Time.time < pickMsgUntil)
            {
                Vector2 ms = tst.header.CalcSize(new GUIContent(pickMsg));
                Rect mr = new Rect((Screen.width - ms.x - 20 * uiK) * 0.5f, r.y - ms.y - 10 * uiK, ms.x + 20 * uiK, ms.y + 6 * uiK);
                GUI.Box(mr, GUIContent.none, box); GUI.Label(mr, pickMsg, tst.header);
            }
            if (picking)
            {
                string tip = "Pick a seat:  A / D or wheel to move, 1-" + Mathf.Min(seats, 9) + " to jump, let go of R to sit, Esc to cancel";
                Vector2 tz = tst.header.CalcSize(new GUIContent(tip));
                // With a note on screen the tip is raised by 36 scaled pixels so the two boxes do
                // not overlap.
                float ty = pickMsg != null && Time.time < pickMsgUntil ? r.y - 36 * uiK : r.y;
                Rect ptip = new Rect((Screen.width - tz.x - 20 * uiK) * 0.5f, ty - tz.y - 10 * uiK, tz.x + 20 * uiK, tz.y + 6 * uiK);
                GUI.Box(ptip, GUIContent.none, box); GUI.Label(ptip, tip, tst.header);
            }
        }

        /// <summary>
        /// How long in seconds the seat key must be held before the picker opens instead of a tap
        /// swap.
        /// </summary>
        const float HoldTime = 0.3f;
        bool picking; int pickSel; string pickMsg; float pickMsgUntil;

        /// <summary>
        /// Puts look-to-steer back if this HUD was holding it off, and destroys the textures it
        /// created.
        /// </summary>
        void OnDestroy() { if (guardOn) EntityVehicle.isTurnTowardsLook = savedTurn; if (bg != null) Destroy(bg); if (bgOn != null) Destroy(bgOn); if (bgCell != null) Destroy(bgCell); }

    }
}
