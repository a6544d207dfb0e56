/*
 * Draws the seat table and the control panels with Unity's immediate-mode GUI, so Draw must run
 * during OnGUI. AutoPanels turns a control string into key/action pairs grouped into titled
 * panels, and Layout groups seat names into labelled rows of cells. Draw measures the caption, the
 * seat grid and the panels, narrows the panel wrap width until the table fits, then scales
 * everything around the bottom centre of the screen. Make builds the Styles once, and every Draw
 * call reuses them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

// The hold-TAB seat table, as geometry. Every seat cell here is drawn with GUI.DrawTexture calls
// (a fill, and for free seats an inset 1 px outline), the position is computed once from the
// screen edges, and the whole table is scaled so it never takes more than 20% of the screen height.
public static class MzHudTables
{
    /// <summary>
    /// k multiplies every pixel size and font size. accentHex is six hex digits placed after # in a
    /// rich-text colour tag.
    /// </summary>
    public class Styles
    {
        public GUIStyle box, line, small, title, key, act, cellFree, cellTaken, cellMe, cellPick, rowLabel, header, cellBox, capMe, capInfo;
        public Texture2D texAccent, texText, texMuted, texCell;
        public float k = 1f;
        public string accentHex = "ffb43c";
    }
    /// <summary>
    /// rows hold indices into the seat-name array, and rowLabels runs parallel to rows. cellName is
    /// indexed by seat, not by position in a row.
    /// </summary>
    public class SeatLayout
    {
        public List<string> rowLabels = new List<string>();   // "" = continuation row
        public List<List<int>> rows = new List<List<int>>();
        public int cols;
        public string[] cellName;                             // display name per cell
    }
    // Real screen size, filled in by the caller before Draw; when unset, Screen.width/height are used.
    public static float ScreenW = -1f, ScreenH = -1f;
    static float SW { get { return ScreenW > 0 ? ScreenW : Screen.width; } }
    static float SH { get { return ScreenH > 0 ? ScreenH : Screen.height; } }

    // ---------------------------------------------------------- pure helpers

    // "Left Alt draft" / "Page Up throttle" / "Hold R weld" -> {key, action}
    static readonly string[] MultiKeys = { "Left / right mouse", "Left mouse", "Right mouse", "Middle mouse", "Mouse wheel",
        "Mouse", "Left Alt", "Right Alt", "Left Ctrl", "Left Shift", "Page Up", "Page Down", "Arrows", "Hold R", "Num +", "Num -" };

    /// <summary>
    /// The multi-word keys are tried in array order, so "Mouse wheel" and "Left mouse" must stay
    /// before "Mouse". For example, "Page Up throttle" gives {"Page Up", "throttle"} and "E get
    /// out" gives {"E", "get out"}. A text with no space becomes a key with an empty action.
    /// </summary>
    public static string[] SplitItem(string it)
    {
        it = it.Trim();
        foreach (var k in MultiKeys)
            if (it.StartsWith(k + " ", StringComparison.Ordinal)) return new[]{ k, it.Substring(k.Length + 1).Trim() };
        int i = it.IndexOf(' ');
        return i <= 0 ? new[]{ it, "" } : new[]{ it.Substring(0, i), it.Substring(i + 1).Trim() };
    }

    // 0 = drive, 1 = weapons, 2 = seat & view.
    static int Cat(string key, string act)
    {
        // The seat-and-view test runs first, so "Right mouse camera" lands in category 2 even
        // though its key mentions the mouse. The action words are matched as substrings anywhere
        // in the lower-cased text.
        string a = act.ToLowerInvariant(), k = key.ToLowerInvariant();
        if (k == "l" || k == "r" || k == "e" || k == "v" || a.Contains("camera") || a.Contains("seat") || a.Contains("get out") || a.Contains("lean") || a.Contains("sight")) return 2;
        if (k.Contains("mouse") || k == "z" || k == "g" || k == "h" || k == "j" || k == "b" || k == "left alt" || k == "1-0"
            || Regex.IsMatch(a, "fire|aim|ammo|turret|grenade|gun|rocket|bomb|reload|toolbelt|missile|smoke")) return 1;
        return 0;
    }

    // Four controls or fewer share one panel; more are split by category.
    public static List<KeyValuePair<string, string[][]>> AutoPanels(string ctl)
    {
        var src = new[]{ new List<string[]>(), new List<string[]>(), new List<string[]>() };
        // Items are separated by runs of three or more whitespace characters, and null counts as
        // empty. For example, "W throttle   Left mouse fire   E get out" yields three items, so a
        // single "Controls" panel lists them in the order drive, weapons, seat. With five or more
        // items, each non-empty category gets its own panel in that fixed order.
        foreach (var raw in Regex.Split(ctl ?? "", @"\s{3,}"))
        {
            if (raw.Trim().Length == 0) continue;
            var it = SplitItem(raw); src[Cat(it[0], it[1])].Add(it);
        }
        var ps = new List<KeyValuePair<string, string[][]>>();
        int n = src[0].Count + src[1].Count + src[2].Count;
        if (n == 0) return ps;
        if (n <= 4) { var all = new List<string[]>(); foreach (var s in src) all.AddRange(s); ps.Add(new KeyValuePair<string, string[][]>("Controls", all.ToArray())); return ps; }
        string[] names = { "Drive", "Weapons", "Seat and view" };
        for (int i = 0; i < 3; i++) if (src[i].Count > 0) ps.Add(new KeyValuePair<string, string[][]>(names[i], src[i].ToArray()));
        return ps;
    }

    // A seat name such as "Gunner 2 left" splits into a row name ending in a number ("Gunner 2")
    // and a cell name ("left"); row names shared by two or more seats get rows of their own.
    static readonly Regex RowName = new Regex(@"^(.*?\b\d+)\s+(\S.*)$");

    public static SeatLayout Layout(string[] names)
    {
        var l = new SeatLayout();
        int n = names.Length;
        l.cellName = new string[n];
        var roleOf = new List<string>();
        var roles = new Dictionary<string, List<int>>();
        var singles = new List<int>();
        for (int i = 0; i < n; i++)
        {
            // For {"Driver", "Gunner 1 left", "Gunner 1 right", "Passenger 2 rear"}, "Gunner 1"
            // collects seats 1 and 2 with cells "left" and "right". "Driver" does not match the
            // pattern. "Passenger 2" holds only one seat, so it returns below to the unlabelled
            // cells under its full name.
            Match m = RowName.Match(names[i] ?? "");
            if (m.Success) { string r = m.Groups[1].Value.Trim(); l.cellName[i] = m.Groups[2].Value.Trim();
                if (!roles.ContainsKey(r)) { roles[r] = new List<int>(); roleOf.Add(r); }
                roles[r].Add(i); }
            else { l.cellName[i] = names[i] ?? ""; singles.Add(i); }
        }
        // A row name with a single seat goes back to the unlabelled cells under its full name.
        foreach (string r in roleOf.ToArray()) if (roles[r].Count < 2) { int idx = roles[r][0]; l.cellName[idx] = names[idx]; singles.Add(idx); roleOf.Remove(r); roles.Remove(r); }
        // Seats from single-seat row names were appended late, and sorting restores seat order
        // among the unlabelled cells.
        singles.Sort();
        // Named rows set the column count; otherwise the unlabelled cells are split into rows of up to six.
        int widest = 0;
        foreach (string r in roleOf) widest = Mathf.Max(widest, roles[r].Count);
        int cols;
        // With named rows the column count is the widest named row, and unlabelled cells wrap to
        // it. Without them, 8 seats give 4 columns (4 + 4) and 13 give 6 (6 + 6 + 1). The clamp to
        // 1..8 keeps zero seats at one column with no rows, and wraps a named row of more than 8.
        if (roleOf.Count > 0) cols = Mathf.Max(widest, Mathf.Min(singles.Count, widest));
        else if (singles.Count <= 6) cols = singles.Count;
        else if (singles.Count <= 12) cols = (singles.Count + 1) / 2;   // two rows, not six plus one
        else cols = 6;
        cols = Mathf.Clamp(cols, 1, 8);
        l.cols = cols;
        // Unlabelled rows come first. A named row wider than cols continues on rows whose label is
        // empty, and named rows keep the order in which their names first appeared.
        for (int i = 0; i < singles.Count; i += cols) { l.rowLabels.Add(""); l.rows.Add(singles.GetRange(i, Mathf.Min(cols, singles.Count - i))); }
        foreach (string r in roleOf)
        { var ids = roles[r];
          for (int i = 0; i < ids.Count; i += cols) { l.rowLabels.Add(i == 0 ? r : ""); l.rows.Add(ids.GetRange(i, Mathf.Min(cols, ids.Count - i))); } }
        return l;
    }

    /// <summary>
    /// Row labels always end in digits because of RowName, so the grid shows only the number:
    /// "Gunner 1" becomes "1".
    /// </summary>
    static string ShortRow(string g) { Match m = Regex.Match(g, @"(\d+)$"); return m.Success ? m.Groups[1].Value : g; }

    // ------------------------------------------------------------ sections

    class Item { public string key, act; public float kw, aw; public Rect r; }
    class Sec { public string title; public List<Item> items = new List<Item>(); public float w, h; }

    // Lays out each panel's items in rows, wrapping an item that would run past maxW.
    static List<Sec> FlowSections(Styles st, List<KeyValuePair<string, string[][]>> panels, Func<string, string> fill, float maxW)
    {
        // Items flow left to right with rowGap between them. An item wraps to a new line when it
        // would pass maxW, but never when it is first on its line, so an over-wide item sits
        // alone. A keycap is its text width plus gap on each side, and secGap separates it from
        // the action text. fill rewrites every action and must be non-null whenever there are
        // panels.
        float k = st.k, gap = 5 * k, secGap = 4 * k, rowGap = 12 * k;
        float rowH = st.act.CalcSize(new GUIContent("Ag")).y + 4 * k, titleH = st.title.CalcSize(new GUIContent("Ag")).y + 2 * k;
        var secs = new List<Sec>();
        if (panels == null) return secs;
        foreach (var p in panels)
        {
            var s = new Sec { title = p.Key };
            float x = 0f, y = titleH, w = 0f;
            float tw = st.title.CalcSize(new GUIContent(p.Key)).x;
            foreach (var raw in p.Value)
            {
                var it = new Item { key = raw[0], act = fill(raw[1]) };
                it.kw = st.key.CalcSize(new GUIContent(it.key)).x + gap * 2;
                it.aw = it.act.Length > 0 ? st.act.CalcSize(new GUIContent(it.act)).x : 0f;
                float iw = it.kw + (it.aw > 0 ? secGap + it.aw : 0f);
                if (x > 0 && x + iw > maxW) { y += rowH; x = 0f; }
                it.r = new Rect(x, y, iw, rowH);
                // w tracks the right edge of the widest line without its trailing rowGap. titleH,
                // reserved at the top, is included in s.h.
                x += iw + rowGap; w = Mathf.Max(w, x - rowGap); s.items.Add(it);
            }
            s.w = Mathf.Max(tw, w); s.h = y + rowH; secs.Add(s);
        }
        return secs;
    }

    // 1-px outline as four texture rects.
    static void Outline(Rect r, Texture2D t, float th)
    {
        // The four strips lie inside r and overlap at the corners.
        GUI.DrawTexture(new Rect(r.x, r.y, r.width, th), t);
        GUI.DrawTexture(new Rect(r.x, r.yMax - th, r.width, th), t);
        GUI.DrawTexture(new Rect(r.x, r.y, th, r.height), t);
        GUI.DrawTexture(new Rect(r.xMax - th, r.y, th, r.height), t);
    }

    // Returns the panel rect in screen pixels.
    public static Rect Draw(Styles st, string[] names, string[] occ, int me, int pick,
        List<KeyValuePair<string, string[][]>> panels, Func<string, string> fill)
    {
        float k = st.k, pad = 14 * k, gap = 9 * k, secW = 18 * k;
        int n = names.Length;
        var L = Layout(names);
        float cw = 16 * k, ch = 11 * k, gx = 3 * k;                  // seat cells
        float rowW = 0f;
        foreach (string g in L.rowLabels) if (g.Length > 0) rowW = Mathf.Max(rowW, st.rowLabel.CalcSize(new GUIContent(ShortRow(g))).x + 5 * k);
        float gridW = rowW + L.cols * (cw + gx) - gx, gridH = L.rows.Count * (ch + gx) - gx;

        // occ runs parallel to names, and the exact string "free" marks an empty seat. The
        // player's own seat counts as taken whatever occ says. pick and me use -1 for none.
        int taken = 0;
        for (int i = 0; i < n; i++) if (i == me || occ[i] != "free") taken++;
        int shown = pick >= 0 ? pick : me;
        string cap1 = shown >= 0 && shown < n ? names[shown] : "Seat";
        // With 6 seats, me 0 and two other seats taken, taken is 3. If pick 2 is free, cap2 reads
        // "free   3 / 6 taken". Without a pick, cap2 is "3 / 6 taken" and cap1 is the player's
        // seat name, or "Seat" when me is -1.
        string cap2 = (pick >= 0 ? ((shown >= 0 && shown < n) ? (shown == me ? "you" : (occ[shown] == "free" ? "free" : occ[shown])) : "") + "   " : "")
                      + taken + " / " + n + " taken";
        // Without a picked seat the caption carries an accent-coloured dot.
        if (pick < 0) cap1 += "  <color=#" + st.accentHex + ">\u2022</color>";
        Vector2 c1 = st.capMe.CalcSize(new GUIContent(cap1)), c2 = st.capInfo.CalcSize(new GUIContent(cap2));
        float capH = c1.y + c2.y, capW = Mathf.Max(gridW, Mathf.Max(c1.x, c2.x));
        float leftBlock = capH + 5 * k + gridH;

        // Sections: laid out at decreasing wrap widths until the table fits the screen width.
        List<Sec> secs = null;
        float secsW = 0f, secsH = 0f, tableW = 0f;
        // The first wrap width whose table fits within 40 px of the screen width is kept. If none
        // fits, the 210 layout stays and the scale below shrinks it. tableW counts secW on each
        // side of the 1 px divider.
        foreach (float limit in new float[]{ 420f, 340f, 270f, 210f })
        {
            secs = FlowSections(st, panels, fill, limit * k);
            secsW = 0f; secsH = 0f;
            foreach (var s in secs) { secsW += s.w + secW; secsH = Mathf.Max(secsH, s.h); }
            if (secs.Count > 0) secsW -= secW;
            tableW = pad * 2 + capW + (secs.Count > 0 ? secW * 2 + 1f + secsW : 0f);
            if (tableW <= SW - 40f) break;
        }
        float rightBlock = Mathf.Max(leftBlock, secsH);
        float panH = rightBlock + gap * 2;

        // Fit the width, then shrink until the height stays within 20% of the screen;
        // the whole table is scaled as a unit below.
        float fit = tableW > SW - 40f ? (SW - 40f) / tableW : 1f;
        // For example, on a 1920 × 1080 screen a 2000-wide table gets fit 1880 / 2000 = 0.94. A
        // 250-high panel would then be 235, above the limit of 216, so fit drops to 216 / 250 =
        // 0.864.
        if (panH * fit > SH * 0.20f) fit = SH * 0.20f / panH;
        float bottom = SH - 10 * k;
        Matrix4x4 prev = GUI.matrix;
        // Everything below is drawn in unscaled coordinates. Scaling around the bottom centre
        // keeps the table centred and anchored 10 k above the screen bottom, and the saved matrix
        // is restored at the end.
        GUIUtility.ScaleAroundPivot(new Vector2(fit, fit), new Vector2(SW * 0.5f, bottom));
        var bg = new Rect((SW - tableW) * 0.5f, bottom - panH, tableW, panH);
        GUI.Box(bg, GUIContent.none, st.box);
        GUI.DrawTexture(new Rect(bg.x, bg.y, bg.width, Mathf.Max(1f, 2f * k)), st.texAccent);

        float capX = bg.x + pad;
        // The caption and grid are aligned to the bottom of the panel, and the sections below are
        // bottom-aligned the same way.
        float cy = bg.yMax - gap - leftBlock;
        GUI.Label(new Rect(capX, cy, capW, c1.y), cap1, st.capMe);
        GUI.Label(new Rect(capX, cy + c1.y, capW, c2.y), cap2, st.capInfo);

        // --- seat rows
        float ry = cy + capH + 5 * k, rx = capX;
        for (int r = 0; r < L.rows.Count; r++)
        {
            if (L.rowLabels[r].Length > 0)
                GUI.Label(new Rect(rx, ry, rowW, ch), ShortRow(L.rowLabels[r]), st.rowLabel);
            var ids = L.rows[r];
            for (int i = 0; i < ids.Count; i++)
            {
                int id = ids[i];
                Rect cr = new Rect(rx + rowW + i * (cw + gx), ry, cw, ch);
                // The player's seat is filled with the accent colour and other taken seats with
                // the text colour. Free seats get a faint fill with a muted outline. A picked seat
                // adds an accent ring 2 k outside its cell.
                if (id == me) GUI.DrawTexture(cr, st.texAccent);
                else if (occ[id] != "free") GUI.DrawTexture(cr, st.texText);
                else { GUI.DrawTexture(cr, st.texCell); Outline(cr, st.texMuted, Mathf.Max(1f, k)); }
                if (id == pick)
                    Outline(new Rect(cr.x - 2 * k, cr.y - 2 * k, cr.width + 4 * k, cr.height + 4 * k), st.texAccent, Mathf.Max(1f, 2 * k));
            }
            ry += ch + gx;
        }

        // --- sections to the right: one flowing strip, hold-TAB style
        if (secs.Count > 0)
        {
            float sx = capX + capW + secW;
            // The 1 px divider spans rightBlock, the taller of the two blocks, from the top gap
            // down.
            GUI.DrawTexture(new Rect(sx, bg.y + gap, 1f, rightBlock), st.texCell);
            float cx2 = sx + 1f + secW;
            foreach (var s in secs)
            {
                float top = bg.yMax - gap - secsH;
                GUI.Label(new Rect(cx2, top, s.w, st.title.CalcSize(new GUIContent("Ag")).y), s.title, st.title);
                foreach (var it in s.items)
                {
                    // keycap box
                    Rect kr = new Rect(cx2 + it.r.x, top + it.r.y + 1f * k, it.kw, it.r.height - 2 * k);
                    GUI.DrawTexture(kr, st.texCell);
                    GUI.Label(kr, it.key, st.key);
                    // The action label starts 4 k right of the keycap and gets 2 px of extra width
                    // beyond its measured size.
                    if (it.aw > 0)
                        GUI.Label(new Rect(kr.xMax + 4 * k, top + it.r.y, it.aw + 2f, it.r.height), it.act, st.act);
                }
                cx2 += s.w + secW;
            }
        }
        GUI.matrix = prev;
        // The returned rect is computed from fit by hand because every draw above used pre-scale
        // coordinates, for example height panH × fit, placed just above bottom.
        float screenH = bottom - panH * fit;
        return new Rect(SW * 0.5f - tableW * fit * 0.5f, screenH, tableW * fit, panH * fit);
    }

    // ------------------------------------------------------------ styles

    static Texture2D Tex(Color c) { var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); t.hideFlags = HideFlags.HideAndDontSave; return t; }

    public static Styles Make(GUIStyle box, GUIStyle line, GUIStyle small, Color text, Color muted, Color accent,
        Color dark, Texture2D accentTex, Texture2D cellTex, float k, bool mz, string accentHex)
    {
        var s = new Styles { box = box, line = line, small = small, k = k, accentHex = accentHex };
        // Sizes round after scaling: with mz and k = 1.5, keycaps, actions and the caption use 21
        // and titles and info use 18.
        int ks = Mathf.RoundToInt((mz ? 14f : 11f) * k), fs = Mathf.RoundToInt((mz ? 12f : 10f) * k);
        s.title = new GUIStyle(line) { fontSize = fs, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, padding = new RectOffset() };
        s.title.normal.textColor = accent;
        // Keycaps and actions use the small face.
        s.key = new GUIStyle(small) { fontSize = ks, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset() };
        s.key.normal.textColor = text;
        s.act = new GUIStyle(small) { fontSize = ks, alignment = TextAnchor.MiddleLeft, padding = new RectOffset() };
        s.act.normal.textColor = muted;
        // richText lets cap1's colour tag render as the accent dot instead of as literal text.
        s.capMe = new GUIStyle(line) { fontSize = ks, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(), richText = true };
        s.capMe.normal.textColor = text;
        s.capInfo = new GUIStyle(small) { fontSize = fs, alignment = TextAnchor.MiddleLeft, padding = new RectOffset() };
        s.capInfo.normal.textColor = muted;
        s.rowLabel = new GUIStyle(small) { fontSize = Mathf.RoundToInt((mz ? 10f : 9f) * k), alignment = TextAnchor.MiddleLeft, padding = new RectOffset() };
        s.rowLabel.normal.textColor = muted;
        s.header = new GUIStyle(small) { fontSize = fs, alignment = TextAnchor.MiddleCenter };
        s.header.normal.textColor = muted;
        var paddedPad = new RectOffset(Mathf.RoundToInt(6 * k), Mathf.RoundToInt(6 * k), Mathf.RoundToInt(2 * k), Mathf.RoundToInt(2 * k));
        s.cellTaken = new GUIStyle(small) { fontSize = ks, alignment = TextAnchor.MiddleCenter, padding = paddedPad };
        s.cellTaken.normal.textColor = text;
        // The free and player-seat styles copy cellTaken, so they share its font size and padding.
        s.cellFree = new GUIStyle(s.cellTaken);
        s.cellFree.normal.textColor = new Color(muted.r, muted.g, muted.b, 0.8f);
        s.cellMe = new GUIStyle(s.cellTaken) { fontStyle = FontStyle.Bold };
        s.cellMe.normal.textColor = accent;
        // Picked cell: accent fill, dark figure.
        s.cellPick = new GUIStyle(s.cellTaken) { fontStyle = FontStyle.Bold, normal = { background = accentTex, textColor = dark } };
        s.cellBox = cellTex != null ? new GUIStyle { normal = { background = cellTex } } : null;
        // Tex makes 1 × 1 textures flagged HideAndDontSave, so they are never saved and survive
        // scene loads. texCell is always 8% white, whatever cellTex is.
        s.texAccent = Tex(accent);
        s.texText = Tex(new Color(text.r, text.g, text.b, 0.85f));
        s.texMuted = Tex(new Color(muted.r, muted.g, muted.b, 0.55f));
        s.texCell = Tex(new Color(1f, 1f, 1f, 0.08f));
        return s;
    }
}
