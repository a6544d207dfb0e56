/*
 * Finds, from a vehicle's mesh triangles, a body-free opening beside an off-centre seat, moves the
 * eye out through it, and collects the side glass there that can be wound down. Plan samples every
 * triangle on the seat's side into a 41 by 31 grid of 3 cm cells. Each cell records body, glass
 * and the outermost surface. Plan then searches near the eye for a block of cells free of body.
 * From that block it sets the opening's extent, the new eye position and the lean distance. It
 * then grows the pane from side-facing glass and drops it as canopy when too much lies flat or
 * crosses the roof. src and CanopyClass must be filled before Plan, and Line reports the last
 * Plan.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BriteNor
{
    // Reads where a side seat's window opening is, out of the vehicle mesh itself. The seat
    // has to sit to the left or right of the middle of the car; the opening is a block of
    // cells free of body on that side, and the pane that winds down is the side-facing glass
    // the mesh has there. Glass that lies flat or reaches over the top counts as a canopy.
    // Coordinates are the mesh's, in metres, car forward +z, right +x, up +y. The eye is
    // moved to the middle of the opening, just outside the outermost surface around it.
    public class MzLeanCore
    {
        /// <summary>
        /// One mesh as Plan reads it: vertices in the car frame, one triangle index list per
        /// submesh, and a flag per submesh deciding whether its triangles mark glass or body cells.
        /// </summary>
        public class Src
        {
            public string name = "";
            public Vector3[] v;
            public int[][] sub;
            public bool[] glass;
        }
        /// <summary>
        /// Meshes to test, filled before Plan; their positions in this list are the indices stored
        /// in pane.
        /// </summary>
        public List<Src> src = new List<Src>();
        public string cls = "";
        public bool ok = false;
        public string why = "";
        public string canopyWhy = "";
        public float side;
        public Vector3 eye0, eye;
        /// <summary>
        /// zMin to yMax bound the opening along its centre row and column; sill is its bottom, or
        /// negative infinity when the opening reaches the grid floor; skin is the outermost surface
        /// x around it; lean is how far the eye moves; drop is how far the pane winds down, 0 to
        /// 0.7 m.
        /// </summary>
        public float zMin, zMax, yMin, yMax, sill, skin, lean, drop;
        public int paneTris, solidHits;
        const float Cell = 0.03f;
        /// <summary>
        /// Per source index in src, the vertex indices of the glass that winds down; emptied
        /// whenever that glass counts as canopy.
        /// </summary>
        public List<KeyValuePair<int, int[]>> pane = new List<KeyValuePair<int, int[]>>();

        public bool Plan(Vector3 eyeM)
        {
            // Clears results of a previous call; why is set on every return path, so it is not
            // cleared here.
            ok = false; pane.Clear(); canopyWhy = ""; drop = 0; paneTris = 0;
            eye0 = eyeM; eye = eyeM;
            // Seats within 22 cm of the centre line are refused; otherwise side is +1 for right
            // and -1 for left.
            if (Mathf.Abs(eyeM.x) < 0.22f) { why = "middle seat (no door beside it)"; return false; }
            side = Mathf.Sign(eyeM.x);
            // Only surface at least one cell outboard of the eye counts, so the seat and trim at
            // the eye's own x are left out.
            float skinX = Mathf.Abs(eyeM.x) + Cell;
            // The grid covers 1.23 m along the car starting 0.6 m behind the eye, and 0.93 m
            // of height starting 0.55 m below it, on the seat's side of the body.
            float z0 = eyeM.z - 0.6f, y0 = eyeM.y - 0.55f;
            var solid = new bool[41, 31];
            var gls = new bool[41, 31];
            var outer = new float[41, 31];
            // -1 marks a cell with no sampled surface; real values are side-relative x and at
            // least skinX.
            for (int a = 0; a < 41; a++) for (int c = 0; c < 31; c++) outer[a, c] = -1;
            // Furthest outboard reach of any triangle, used only as a fallback for skin.
            float sideMax = 0;
            for (int m = 0; m < src.Count; m++)
            {
                Src S = src[m];
                for (int k = 0; k < S.sub.Length; k++)
                {
                    int[] t = S.sub[k];
                    bool glK = S.glass[k];
                    for (int q = 0; q + 2 < t.Length; q += 3)
                    {
                        Vector3 P0 = S.v[t[q]], P1 = S.v[t[q + 1]], P2 = S.v[t[q + 2]];
                        // Triangles wholly inboard of skinX are dropped after sideMax is updated;
                        // those whose bounding box misses the grid are dropped next.
                        float farX = Mathf.Max(P0.x * side, Mathf.Max(P1.x * side, P2.x * side));
                        if (farX > sideMax) sideMax = farX;
                        if (farX < skinX) continue;
                        float zA = Mathf.Min(P0.z, Mathf.Min(P1.z, P2.z)), zB = Mathf.Max(P0.z, Mathf.Max(P1.z, P2.z));
                        float yA = Mathf.Min(P0.y, Mathf.Min(P1.y, P2.y)), yB = Mathf.Max(P0.y, Mathf.Max(P1.y, P2.y));
                        if (zB < z0 || zA > z0 + 1.23f || yB < y0 || yA > y0 + 0.93f) continue;
                        float L = Mathf.Max((P1 - P0).magnitude, Mathf.Max((P2 - P0).magnitude, (P2 - P1).magnitude));
                        // Keeps samples at most 2 cm apart along the longest edge so no 3 cm cell
                        // is stepped over; e.g. a 0.5 m edge gives 25 steps, capped at 60.
                        int steps = Mathf.Clamp(Mathf.CeilToInt(L / 0.02f), 1, 60);
                        for (int i = 0; i <= steps; i++)
                            for (int j = 0; i + j <= steps; j++)
                            {
                                // The barycentric lattice with i + j <= steps covers the triangle;
                                // samples inboard of skinX or outside the grid are dropped one by
                                // one.
                                Vector3 p = P0 + (P1 - P0) * (i / (float)steps) + (P2 - P0) * (j / (float)steps);
                                float xs = p.x * side;
                                if (xs < skinX) continue;
                                int ci = Mathf.FloorToInt((p.z - z0) / Cell), cj = Mathf.FloorToInt((p.y - y0) / Cell);
                                if (ci < 0 || ci >= 41 || cj < 0 || cj >= 31) continue;
                                // A cell can be both glass and body; only body blocks the opening
                                // search.
                                if (glK) gls[ci, cj] = true; else solid[ci, cj] = true;
                                if (xs > outer[ci, cj]) outer[ci, cj] = xs;
                            }
                    }
                }
            }
            int ci0 = Mathf.FloorToInt((eyeM.z - z0) / Cell), cj0 = Mathf.FloorToInt((eyeM.y - y0) / Cell);
            // Block sizes in cells: w = 3 either way along z (7 cells, 21 cm), h = 4 below and loM
            // = 3 above the centre row (8 cells, 24 cm).
            int w = Mathf.RoundToInt(3.3333f), h = Mathf.RoundToInt(4.3333f), loM = Mathf.RoundToInt(2.6667f);
            int Ci = -1, Cj = -1;
            float CdistBest = 1e9f;
            // The second pass runs only if the first found nothing, with one row fewer above the
            // centre.
            for (int pass = 0; pass < 2 && Ci < 0; pass++)
            {
                if (pass == 1) loM--;
                // The loop bounds keep the whole block inside the grid.
                for (int i = w; i + w < 41; i++)
                    for (int j = h; j + loM < 31; j++)
                    {
                        // Distance from the eye cell, with vertical steps weighted by 1.5 so a
                        // block level with the eye beats one equally far above or below; e.g. 4
                        // cells along and 2 up gives sqrt(16 + 6) * 0.03 = 0.14 m. Candidates
                        // beyond 0.4 m or no nearer than the best are skipped before the block
                        // test.
                        float d = Mathf.Sqrt((i - ci0) * (i - ci0) + (j - cj0) * (j - cj0) * 1.5f) * Cell;
                        if (d > 0.4f || d >= CdistBest) continue;
                        bool fits = true;
                        for (int a = i - w; a <= i + w && fits; a++)
                            for (int c = j - h; c <= j + loM; c++)
                                if (solid[a, c]) { fits = false; break; }
                        if (!fits) continue;
                        CdistBest = d; Ci = i; Cj = j;
                    }
            }
            int cells = 0;
            for (int i = 0; i < 41; i++) for (int j = 0; j < 31; j++) if (solid[i, j]) cells++;
            solidHits = cells;
            // Kept for the interior field: the same grid over the same plane.
            gridSolid = solid; gridGlass = gls; gridZ0 = z0; gridY0 = y0;
            if (Ci < 0) { why = "no window opening beside the seat big enough for head and shoulders"; return false; }
            // The opening's extent is read only along the centre row and column, walking out until
            // the next cell is body or the grid edge.
            int ci0R = Ci, ci1R = Ci, cj0R = Cj, cj1R = Cj;
            while (ci0R > 0 && !solid[ci0R - 1, Cj]) ci0R--;
            while (ci1R < 40 && !solid[ci1R + 1, Cj]) ci1R++;
            while (cj0R > 0 && !solid[Ci, cj0R - 1]) cj0R--;
            while (cj1R < 30 && !solid[Ci, cj1R + 1]) cj1R++;
            zMin = z0 + ci0R * Cell; zMax = z0 + (ci1R + 1) * Cell;
            yMin = y0 + cj0R * Cell; yMax = y0 + (cj1R + 1) * Cell;
            // An opening that reaches the grid's lowest row has no sill.
            sill = cj0R > 0 ? yMin : float.NegativeInfinity;

            float cz = z0 + (Ci + 0.5f) * Cell, cy = y0 + (Cj + 0.5f) * Cell;
            // This local shadows the field until it is stored below; it takes the outermost
            // surface x sampled anywhere in the block, body or glass.
            float skin = -1f;
            for (int i = Ci - w; i <= Ci + w; i++)
                for (int j = Cj - h; j <= Cj + loM; j++)
                    skin = Mathf.Max(skin, outer[i, j]);
            // No surface in the block: use the eye's offset plus 35 cm, held within sideMax and at
            // least skinX; e.g. eye x 0.40 and sideMax 0.90 give 0.75.
            if (skin < 0) skin = Mathf.Max(skinX, Mathf.Min(sideMax, Mathf.Abs(eyeM.x) + 0.35f));
            this.skin = skin;
            // The eye goes 15 cm outside that surface, at the middle of the centre cell, on the
            // seat's side.
            eye = new Vector3(side * (skin + 0.15f), cy, cz);
            lean = (eye - eyeM).magnitude;
            if (lean > 0.85f) { why = "window too far from the seat (" + (lean * 100).ToString("F0") + " cm)"; return false; }
            // Pane search box: the block widened by 15 cm front, back and above, and by 5 cm
            // below.
            float zLo = z0 + (Ci - w) * Cell - 0.15f, zHi = z0 + (Ci + w + 1) * Cell + 0.15f;
            float yLo = y0 + (Cj - h) * Cell - 0.05f, yHi = y0 + (Cj + loM + 1) * Cell + 0.15f;
            // The pane is the side-facing glass in and around the opening, grown over the
            // triangles of the same glass joined to it.
            bool hole = false;
            // Whether the block holds any glass cell decides later between failing and succeeding
            // without a pane when the glass is canopy.
            for (int i = Ci - w; i <= Ci + w; i++) for (int j = Cj - h; j <= Cj + loM; j++) if (gls[i, j]) hole = true;
            float yhi = float.NegativeInfinity, ylo = float.PositiveInfinity, aA = 0; float aF = 0;
            bool hardTop = false;
            for (int m = 0; m < src.Count; m++)
            {
                Src S = src[m];
                var inBox = new HashSet<int>();
                for (int k = 0; k < S.sub.Length; k++)
                {
                    if (!S.glass[k]) continue;
                    int[] t = S.sub[k];
                    var sel = new HashSet<int>();
                    for (int p = 0; p + 2 < t.Length; p += 3)
                    {
                        Vector3 P0 = S.v[t[p]], P1 = S.v[t[p + 1]], P2 = S.v[t[p + 2]];
                        Vector3 c = (P0 + P1 + P2) / 3f;
                        Vector3 nr = Vector3.Cross(P1 - P0, P2 - P0);
                        if (nr.sqrMagnitude < 1e-12f) continue;
                        nr.Normalize();
                        // Seeds are glass triangles whose centroid is outboard of the eye and
                        // inside the box, and whose unit normal has an x of at least 0.45.
                        if (c.x * side < Mathf.Abs(eyeM.x)) continue;
                        if (Mathf.Abs(nr.x) < 0.45f) continue;
                        if (c.z < zLo || c.z > zHi || c.y < yLo || c.y > yHi) continue;
                        sel.Add(t[p]); sel.Add(t[p + 1]); sel.Add(t[p + 2]);
                    }
                    if (sel.Count == 0) continue;
                    bool gro = true;
                    var taken = new bool[t.Length / 3];
                    var flat = new bool[t.Length / 3];
                    int a2 = 0; int t2 = 0;
                    while (a2 + 2 < t.Length)
                    {
                        Vector3 P0 = S.v[t[a2]], P1 = S.v[t[a2 + 1]], P2 = S.v[t[a2 + 2]];
                        Vector3 raw = Vector3.Cross(P1 - P0, P2 - P0);
                        float two = raw.magnitude * 0.5f;
                        Vector3 cc = (P0 + P1 + P2) / 3f;
                        // ny2 is the absolute x of the unit normal and nyl its absolute y; both
                        // are zero for degenerate triangles.
                        float ny2 = two > 0 ? Mathf.Abs(raw.x) / (2f * two) : 0, nyl = two > 0 ? Mathf.Abs(raw.y) / (2f * two) : 0;
                        // Growth may enter every triangle when CanopyClass is set, side-facing
                        // ones with normal x over 0.2, or near-horizontal ones under 2 cm² lying
                        // outboard of half the eye's offset.
                        flat[t2] = CanopyClass || ny2 > 0.2f || (two < 2e-4f && nyl > 0.75f && cc.x * side > 0.5f * Mathf.Abs(eyeM.x));
                        a2 += 3; t2++;
                    }
                    // Flood fill over shared vertex indices: each pass takes any enterable
                    // triangle touching a selected vertex and adds its vertices, until a pass
                    // takes none. Seeds join on the first pass because they touch their own
                    // vertices.
                    while (gro)
                    {
                        gro = false;
                        int a = 0; t2 = 0;
                        while (a + 2 < t.Length)
                        {
                            if (!taken[t2] && flat[t2] && (sel.Contains(t[a]) || sel.Contains(t[a + 1]) || sel.Contains(t[a + 2])))
                            {
                                taken[t2] = true; gro = true; sel.Add(t[a]); sel.Add(t[a + 1]); sel.Add(t[a + 2]);
                            }
                            a += 3; t2++;
                        }
                    }
                    // Over the taken triangles this sums total area and the area facing up or
                    // down, and tracks the vertical extent. A centroid inside half the eye's
                    // offset marks glass crossing the roof.
                    int b2 = 0; int tt = 0;
                    while (b2 + 2 < t.Length)
                    {
                        if (taken[tt])
                        {
                            Vector3 P0 = S.v[t[b2]], P1 = S.v[t[b2 + 1]], P2 = S.v[t[b2 + 2]];
                            Vector3 c3 = (P0 + P1 + P2) / 3f;
                            Vector3 df = Vector3.Cross(P1 - P0, P2 - P0);
                            if (df.sqrMagnitude > 1e-12f) df.Normalize();
                            float tri = Vector3.Cross(P1 - P0, P2 - P0).magnitude * 0.5f;
                            aA += tri;
                            if (Mathf.Abs(df.y) > 0.75f) aF += tri;
                            if (c3.x * side < 0.5f * Mathf.Abs(eyeM.x)) { hardTop = true; if (canopyWhy == "") canopyWhy = "glass reaching over the top at " + c3.ToString("F2"); }
                            yhi = Mathf.Max(yhi, Mathf.Max(P0.y, Mathf.Max(P1.y, P2.y)));
                            ylo = Mathf.Min(ylo, Mathf.Min(P0.y, Mathf.Min(P1.y, P2.y)));
                            paneTris++;
                        }
                        b2 += 3; tt++;
                    }
                    foreach (int u in sel) inBox.Add(u);
                }
                // Only meshes that gave glass get an entry, keyed by their index in src.
                if (inBox.Count > 0) { int[] all = new int[inBox.Count]; inBox.CopyTo(all); pane.Add(new KeyValuePair<int, int[]>(m, all)); }
            }
            // More than a quarter of the pane's area lying flat marks canopy; e.g. 0.12 of 0.40 m²
            // is 30 %.
            if (aA > 0 && aF > 0.25f * aA) { hardTop = true; if (canopyWhy == "") canopyWhy = (aF / aA * 100).ToString("F0") + " % of the pane lies flat"; }
            // Canopy glass is never lowered: with glass in the opening the seat fails, otherwise
            // leaning works with no pane.
            if (hardTop)
            {
                pane.Clear();
                if (hole) { why = "the glass there is a canopy / roof glass, it cannot be wound down (" + canopyWhy + ")"; return false; }
            }
            if (pane.Count > 0)
            {
                // With no sill the glass's lowest point is used; this local shadows the field.
                float sill = float.IsNegativeInfinity(this.sill) ? ylo : this.sill;
                // The pane drops from its top to the sill plus 1 cm, clamped to 0 to 0.7 m; e.g.
                // top 1.50 and sill 1.05 give 0.46 m.
                drop = Mathf.Clamp(yhi - sill + 0.01f, 0, 0.7f);
            }
            else drop = 0;
            ok = true;
            why = pane.Count > 0 ? "window winds down " + (drop * 100).ToString("F0") + " cm" : (hole ? "glass left as it is" : "no glass in the opening");
            return true;
        }

        public string Line()
        {
            // The distance out is recomputed as skin plus the same 15 cm used for the eye.
            if (!ok) return cls + ": no lean out: " + why;
            return cls + ": lean out on the " + (side > 0 ? "right" : "left") + ", opening " + ((zMax - zMin) * 100).ToString("F0") + " x " + ((yMax - yMin) * 100).ToString("F0") + " cm (sill " + (float.IsNegativeInfinity(sill) ? "open" : (sill - eye0.y).ToString("F2") + " m from the eye") + "), eye moves " + (lean * 100).ToString("F0") + " cm to " + (skin + 0.15f).ToString("F2") + " m out, " + why + (pane.Count > 0 ? " (" + paneTris + " glass triangles)" : "");
        }

        // What the grid above holds, kept after Plan so the interior field can use the same
        // plane. gridSolid marks body cells, gridGlass the mesh's own window glass; both run
        // over the 41 x 31 plane starting at gridZ0 (car forward) and gridY0 (up).
        public bool[,] gridSolid, gridGlass;
        public float gridZ0, gridY0;
        /// <summary>
        /// Set by the caller before Plan; when true, growth may enter every triangle of a glass
        /// submesh that touches a seed.
        /// </summary>
        public bool CanopyClass;
    }
}
