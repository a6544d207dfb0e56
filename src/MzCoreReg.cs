/*
 * Scans every loaded mod folder once a world exists. It reads key=value lines from
 * PellavioVehicle.txt and class names from Config/entityclasses.xml, and fills static tables keyed
 * by entity class name. Update waits for GameManager.Instance.World, then calls Discover once per
 * component; a repeated Discover only adds or overwrites entries. SeatNameFor and ControlsFor read
 * those tables and fall back to null or a default hint line. MzUiStyle polls the global XUi style
 * entries at most every two seconds and re-parses its colours and font only when their signature
 * string changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BriteNor
{
    // Reads PellavioVehicle.txt from every loaded mod folder.
    public class MzCoreReg : MonoBehaviour
    {
        /// <summary>
        /// Discover skips this mod; nothing in this class assigns it.
        /// </summary>
        public static Mod Self;
        /// <summary>
        /// Discover counts a class as new only when Add returns true, so a class listed by two mods
        /// counts once.
        /// </summary>
        public static readonly HashSet<string> Classes = new HashSet<string>();
        public static readonly HashSet<string> HudClasses = new HashSet<string>(); // classes that get the seat HUD
        /// <summary>
        /// Control hint per class; a later mod listing the same class overwrites the earlier hint.
        /// </summary>
        static readonly Dictionary<string, string> ctl = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the text after "seatnames."; the array index is the seat number.
        /// </summary>
        public static readonly Dictionary<string, string[]> SeatNames = new Dictionary<string, string[]>();
        static readonly HashSet<string> told = new HashSet<string>(); // mods we already reported
        /// <summary>
        /// Largest mod count from any Discover run; the Max keeps a later, smaller run from
        /// lowering it.
        /// </summary>
        public static int Mods;
        /// <summary>
        /// Set on the first Update that sees a world, so every later Update returns at once.
        /// </summary>
        bool again;

        /// <summary>
        /// Returns null for a null vehicle or class, an unknown class, an out-of-range seat or an
        /// empty name; with names {Driver, "", Gunner}, seats 1 and 3 both give null.
        /// </summary>
        public static string SeatNameFor(EntityVehicle v, int seat)
        {
            string[] n;
            if (v != null && v.EntityClass != null && SeatNames.TryGetValue(v.EntityClass.entityClassName, out n)
                && seat >= 0 && seat < n.Length && !string.IsNullOrEmpty(n[seat])) return n[seat];
            return null;
        }

        /// <summary>
        /// Replace acts on every "X horn " in the stored hint, so "X horn Y lights" becomes "X horn
        /// (gates) Y lights"; unregistered classes get the same default line Discover uses.
        /// </summary>
        public static string ControlsFor(EntityVehicle v)
        {
            string l;
            if (v != null && v.EntityClass != null && ctl.TryGetValue(v.EntityClass.entityClassName, out l))
            {
                l = l.Replace("X horn ", "X horn (gates) ");
                // Helicopters also get the easy-controls key and its current on/off state, read at
                // call time.
                if (v is EntityMzHeli) l += "   " + MzKeys.Label(MzKeys.EasyHeli, "K") + " easy controls " + (MzAirOpt.EasyHeli ? "(on)" : "(off)");
                return l;
            }
            return "L camera   R swap seat (hold: pick)   E get out";
        }

        public static void Discover()
        {
            int count = 0;
            foreach (Mod m in ModManager.GetLoadedMods())
            {
                try
                {
                    // Each mod has its own try, so one unreadable file logs a warning and the loop
                    // moves on to the next mod.
                    if (m == null || m == Self || string.IsNullOrEmpty(m.Path)) continue;
                    string file = Path.Combine(m.Path, "PellavioVehicle.txt");
                    if (!File.Exists(file)) continue;

                    // An older release of the mod still carries its own copy of the camera code; leave those to it.
                    if (Directory.GetFiles(m.Path, "PellavioCam_*.dll").Length > 0)
                    {
                        // told.Add is true only the first time, so the skip is logged once per mod
                        // name.
                        if (told.Add(m.Name)) Log.Out("[PellavioCore] " + m.Name + " has its own camera DLL (older release): left to it");
                        continue;
                    }


                    // Defaults for a file without these keys; hud stays true unless the value is
                    // "false" in any letter case.
                    string controls = "L camera   R swap seat (hold: pick)   E get out";
                    bool hud = true;
                    foreach (string line in File.ReadAllLines(file))
                    {
                        int eq = line.IndexOf('=');
                        // Lines with no '=' or a leading '=' are skipped; only the first '='
                        // splits, so a value may itself contain '='.
                        if (eq <= 0) continue;
                        string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                        // Later lines win, so a second controls line replaces the first; hitbox
                        // values other than off or on are ignored.
                        if (k == "controls") controls = v;
                        else if (k == "hud") hud = v.ToLowerInvariant() != "false";
                        else if (k.StartsWith("hitbox.") && v.ToLowerInvariant() == "off") MzHitbox.Off.Add(k.Substring(7));
                        else if (k.StartsWith("hitbox.") && v.ToLowerInvariant() == "on") MzHitboxCore.Named.Add(k.Substring(7));
                        else if (k.StartsWith("seatnames."))
                        {
                            string[] names = v.Split('|');
                            for (int q = 0; q < names.Length; q++) names[q] = names[q].Trim();
                            // 10 is the length of "seatnames.", so "seatnames.Foo" is stored under
                            // Foo; an existing entry is replaced.
                            SeatNames[k.Substring(10)] = names;
                        }
                        else if (k.StartsWith("griphome."))
                        {
                            string[] hv = v.Split('|');
                            float p, hl;
                            // Needs exactly two parts that parse with the invariant culture;
                            // "0.4|1.2" passes, while "0,4|1.2" fails because Float allows no
                            // separator, and the line is dropped silently.
                            if (hv.Length == 2
                                && float.TryParse(hv[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out p)
                                && float.TryParse(hv[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out hl))
                                MzGripCore.SetHome(k.Substring(9), p, hl);
                        }
                    }

                    // Names come from a regex over the raw text, and match only when name is the
                    // first attribute of entity_class and uses double quotes.
                    string xml = Path.Combine(m.Path, "Config", "entityclasses.xml");
                    int newClasses = 0;
                    if (File.Exists(xml))
                        foreach (Match match in Regex.Matches(File.ReadAllText(xml), "<entity_class\\s+name=\"([^\"]+)\""))
                        {
                            string cls = match.Groups[1].Value;
                            if (Classes.Add(cls)) newClasses++;
                            // This mod's controls and hud settings apply to every class in its own
                            // xml, including classes another mod already registered.
                            ctl[cls] = controls;
                            if (hud) HudClasses.Add(cls);
                        }

                    // Counts every mod with a vehicle file, even one with no xml or no new
                    // classes.
                    count++;
                    if (newClasses > 0) Log.Out("[PellavioCore] " + m.Name + ": " + newClasses + " vehicle classes" + (hud ? "" : " (camera and lean-out only, the mod has its own seat HUD)"));
                }
                catch (Exception e) { Log.Warning("[PellavioCore] reading " + (m != null ? m.Name : "?") + ": " + e.Message); }
            }
            Mods = Mathf.Max(Mods, count);
        }

        void Update()
        {
            if (again) return;
            // Discovery is held back until a world exists, then done once.
            if ((GameManager.Instance != null ? GameManager.Instance.World : null) == null) return;
            again = true;
            Discover();
            Log.Out("[PellavioCore] " + Classes.Count + " vehicle classes from " + Mods + " vehicle mods");
        }
    }

    // Mirrors the Pellavio UI style read from the global XUi style entries.
    public static class MzUiStyle
    {
        public static bool Present;
        public static Color Panel, Text, Muted, Accent, Ground;
        public static Font Font;
        public static string Sig = "";
        static float nextTry = -1f;

        /// <summary>
        /// Screen height over 1080, floored at 0.5: 720 rows gives 0.67, 480 gives 0.5.
        /// </summary>
        public static float K { get { return Mathf.Max(0.5f, Screen.height / 1080f); } }

        public static void Refresh()
        {
            // Throttles the work to one attempt every two seconds of unscaled time.
            if (Time.unscaledTime < nextTry) return;
            nextTry = Time.unscaledTime + 2f;
            try
            {
                var styles = XUiFromXml.styles;
                XUiFromXml.StyleData g;
                if (styles == null || !styles.TryGetValue("global", out g)) { Present = false; Sig = ""; return; }
                string panel = Tok(g, "mzPanel"), text = Tok(g, "mzText"), muted = Tok(g, "mzMuted"), accent = Tok(g, "mzAccent"), ground = Tok(g, "mzGround");
                // Ground may be missing; Parse then gives its default.
                if (panel == null || text == null || muted == null || accent == null) { Present = false; Sig = ""; return; }
                Font font = null;
                // A font lookup failure is swallowed and leaves font null, which means the game
                // default.
                try
                {
                    var ui = LocalPlayerUI.primaryUI;
                    NGUIFont nf = ui != null && ui.xui != null ? ui.xui.GetUIFontByName("ReferenceFont", false) : null;
                    font = nf != null ? nf.dynamicFont : null;
                }
                catch { }
                // Screen height is in the signature, so a resolution change rebuilds the style and
                // logs the new scale.
                string sig = panel + "|" + text + "|" + muted + "|" + accent + "|" + ground + "|" + (font != null ? font.name : "-") + "|" + Screen.height;
                if (sig == Sig) { Present = true; return; }
                Panel = Parse(panel, new Color(0.05f, 0.06f, 0.07f, 0.72f));
                Text = Parse(text, Color.white);
                Muted = Parse(muted, Color.grey);
                Accent = Parse(accent, new Color(1f, 0.71f, 0.24f, 1f));
                Ground = Parse(ground, new Color(0.04f, 0.055f, 0.067f, 1f));
                Font = font;
                Sig = sig;
                Present = true;
                Log.Out("[PellavioHud:Core] Pellavio UI style: plate " + panel + ", text " + text + ", accent " + accent + ", font " + (font != null ? font.name : "game default") + ", scale " + K.ToString("0.00"));
            }
            catch (Exception e) { Present = false; Sig = ""; Log.Warning("[PellavioHud:Core] Pellavio UI style: " + e.Message); }
        }

        static string Tok(XUiFromXml.StyleData g, string name)
        {
            XUiFromXml.StyleEntryData e;
            return g.StyleEntries.TryGetValue(name, out e) ? e.Value : null;
        }

        /// <summary>
        /// Expects three or four comma-separated 0-255 numbers; alpha defaults to 255 and any part
        /// past four is ignored; "255,128,0" gives (1, 0.502, 0, 1).
        /// </summary>
        public static Color Parse(string s, Color dflt)
        {
            if (string.IsNullOrEmpty(s)) return dflt;
            string[] p = s.Split(',');
            if (p.Length < 3) return dflt;
            float[] v = { 0f, 0f, 0f, 255f };
            for (int k = 0; k < p.Length && k < 4; k++)
                if (!float.TryParse(p[k].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[k])) return dflt;
            return new Color(v[0] / 255f, v[1] / 255f, v[2] / 255f, v[3] / 255f);
        }

        /// <summary>
        /// Gives RGB only; alpha is dropped.
        /// </summary>
        public static string Hex(Color c) { return ColorUtility.ToHtmlStringRGB(c); }
    }
}
