/*
 * The paint kit behind MzPaint: parses a vehicle class's paint zones, holds the built-in finish
 * table, and paints a vehicle's materials, keeping the originals so it can put them back.
 *
 * Zone format, the text after "paint.<Class> =" in PellavioPaint.txt or PellavioVehicle.txt:
 *   paint.<Class> = <name>, <name>, ...; <name>, ...; ...
 * Zones are separated by ';' and the names of one zone by ','; the first zone is the primary one.
 * A name covers every material of a renderer whose transform has that name, or whose path below
 * the vehicle's root (names joined with '/') is that name; otherwise it covers each material slot
 * whose material has that name (a " (Instance)" suffix is ignored). Case is ignored. Example:
 *   paint.MzCar1 = Body, Doors/Left; Bumper, StripeMat
 * An empty text, an empty zone, an empty name or a name given twice is an error.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BriteNor
{
    // Paint zones, finishes, and the painting itself.
    //
    // Apply keeps each renderer's original shared materials in a State and
    // gives it copies carrying the colour (and, with the paint shader, the
    // finish); Reset puts the originals back and destroys the copies.
    public static class MzPaintKit
    {
        // One paint zone: the renderer and material names it covers.
        public class Zone
        {
            public readonly List<string> Names = new List<string>();
        }

        // What Apply did to one vehicle, so it can be undone.
        public class State
        {
            /// <summary>
            /// The materials Apply created; they live until the next Apply or Reset.
            /// </summary>
            public readonly List<Material> Made = new List<Material>();
            /// <summary>
            /// Each renderer Apply changed, with its shared materials as they were before.
            /// </summary>
            internal readonly List<Renderer> Renderers = new List<Renderer>();
            internal readonly List<Material[]> Originals = new List<Material[]>();
        }

        // One finish, as an MzFinish item names it.
        public class Finish
        {
            public string Id;
            // 0 gloss, 1 matte, 2 metallic, 3 chrome, 4 pearl, 5 candy, 6 glow, 7 camo.
            public int Mode;
            public float Metal, Smooth, Glow, Iri, Deep;
            // The camo pattern, read only in mode 7: 0 woodland, 1 desert, 2 urban.
            public int Camo;

            public Finish(string id, int mode, float metal, float smooth, float glow, float iri, float deep, int camo)
            {
                Id = id; Mode = mode; Metal = metal; Smooth = smooth;
                Glow = glow; Iri = iri; Deep = deep; Camo = camo;
            }
        }

        /// <summary>
        /// The built-in finishes, keyed by the value of a finish item's MzFinish property; case is
        /// ignored. Glow, hue shift (Iri) and candy depth (Deep) run from 0 to 1.
        /// </summary>
        public static readonly Dictionary<string, Finish> Finishes = Table(
            new Finish("gloss", 0, 0f, 0.85f, 0f, 0f, 0f, 0),
            new Finish("matte", 1, 0f, 0.10f, 0f, 0f, 0f, 0),
            new Finish("metallic", 2, 0.80f, 0.70f, 0f, 0f, 0f, 0),
            new Finish("chrome", 3, 1f, 0.95f, 0f, 0f, 0f, 0),
            new Finish("pearl", 4, 0.30f, 0.80f, 0f, 0.50f, 0f, 0),
            new Finish("candy", 5, 0.60f, 0.90f, 0f, 0f, 0.70f, 0),
            new Finish("glow", 6, 0f, 0.50f, 1f, 0f, 0f, 0),
            new Finish("camowoodland", 7, 0f, 0.20f, 0f, 0f, 0f, 0),
            new Finish("camodesert", 7, 0f, 0.20f, 0f, 0f, 0f, 1),
            new Finish("camourban", 7, 0f, 0.20f, 0f, 0f, 0f, 2));

        static Dictionary<string, Finish> Table(params Finish[] all)
        {
            Dictionary<string, Finish> d = new Dictionary<string, Finish>(System.StringComparer.OrdinalIgnoreCase);
            foreach (Finish f in all) d[f.Id] = f;
            return d;
        }

        /// <summary>
        /// Parses a zone list (see the top of this file). Throws a FormatException saying what is
        /// wrong; zones in the messages count from 1.
        /// </summary>
        public static List<Zone> ParseZones(string text)
        {
            if (text == null || text.Trim().Length == 0)
                throw new System.FormatException("no zones: expected names separated by ',', zones by ';'");
            List<Zone> zones = new List<Zone>();
            // Which zone each name went to, so a name given twice is caught.
            Dictionary<string, int> seen = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            string[] parts = text.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Trim().Length == 0)
                    throw new System.FormatException("zone " + (i + 1) + " is empty in \"" + text + "\"");
                Zone z = new Zone();
                foreach (string raw in parts[i].Split(','))
                {
                    string n = raw.Trim();
                    if (n.Length == 0)
                        throw new System.FormatException("zone " + (i + 1) + " has an empty name in \"" + text + "\"");
                    int was;
                    if (seen.TryGetValue(n, out was))
                        throw new System.FormatException("\"" + n + "\" is given twice (zones " + (was + 1) + " and " + (i + 1) + ")");
                    seen[n] = i;
                    z.Names.Add(n);
                }
                zones.Add(z);
            }
            return zones;
        }

        /// <summary>
        /// Paints each zone of the object under root. A zone with no dye and no finish keeps its
        /// factory materials. With a supported paint shader, each painted material is a copy on
        /// that shader carrying _Dye (the dye, else the factory colour) and the finish values, with
        /// _UseFinish 1 when there is a finish; without it, a copy with the dye as its colour, and
        /// finishes are not shown. Whatever an earlier Apply with this State did is undone first.
        /// </summary>
        public static void Apply(GameObject root, List<Zone> zones, Color?[] dyes, Finish[] fins, Shader shader, State st)
        {
            Reset(st);
            if (root == null || zones == null) return;
            bool full = shader != null && shader.isSupported;
            // Renderers of another entity under this one (a rider on a seat) are not the vehicle's.
            Entity own = root.GetComponent<Entity>();
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r.GetComponentInParent<Entity>() != own) continue;
                int whole = ZoneOf(zones, r.transform.name, PathOf(r.transform, root.transform));
                Material[] orig = r.sharedMaterials;
                Material[] now = null;
                for (int s = 0; s < orig.Length; s++)
                {
                    Material o = orig[s];
                    if (o == null) continue;
                    int zi = whole >= 0 ? whole : ZoneOf(zones, BareName(o.name), null);
                    if (zi < 0) continue;
                    Color? dye = dyes != null && zi < dyes.Length ? dyes[zi] : null;
                    Finish fin = fins != null && zi < fins.Length ? fins[zi] : null;
                    // Nothing to show here: the factory material stays.
                    if (!dye.HasValue && (fin == null || !full)) continue;
                    Material m = new Material(o);
                    m.name = BareName(o.name) + " (Pellavio paint)";
                    if (full)
                    {
                        // The copy keeps the original's textures under the paint shader.
                        m.shader = shader;
                        m.SetColor("_Dye", dye.HasValue ? dye.Value : o.color);
                        m.SetFloat("_UseFinish", fin != null ? 1f : 0f);
                        m.SetFloat("_Mode", fin != null ? fin.Mode : 0f);
                        m.SetFloat("_Metal", fin != null ? fin.Metal : 0f);
                        m.SetFloat("_Smooth", fin != null ? fin.Smooth : 0f);
                        m.SetFloat("_Glow", fin != null ? fin.Glow : 0f);
                        m.SetFloat("_Iri", fin != null ? fin.Iri : 0f);
                        m.SetFloat("_Deep", fin != null ? fin.Deep : 0f);
                        m.SetFloat("_Camo", fin != null ? fin.Camo : 0f);
                    }
                    else m.color = dye.Value;
                    st.Made.Add(m);
                    if (now == null) now = (Material[])orig.Clone();
                    now[s] = m;
                }
                if (now == null) continue;
                st.Renderers.Add(r);
                st.Originals.Add(orig);
                r.sharedMaterials = now;
            }
        }

        /// <summary>
        /// Puts back the materials each changed renderer had before Apply (renderers destroyed
        /// since are skipped) and destroys the materials Apply made. The State can be used again.
        /// </summary>
        public static void Reset(State st)
        {
            if (st == null) return;
            for (int i = 0; i < st.Renderers.Count; i++)
                if (st.Renderers[i] != null) st.Renderers[i].sharedMaterials = st.Originals[i];
            foreach (Material m in st.Made)
                if (m != null) Object.Destroy(m);
            st.Renderers.Clear();
            st.Originals.Clear();
            st.Made.Clear();
        }

        /// <summary>
        /// The first zone holding the name or, when path is given, the path; -1 when none does.
        /// </summary>
        static int ZoneOf(List<Zone> zones, string name, string path)
        {
            for (int i = 0; i < zones.Count; i++)
                foreach (string n in zones[i].Names)
                    if (string.Equals(n, name, System.StringComparison.OrdinalIgnoreCase) ||
                        (path != null && string.Equals(n, path, System.StringComparison.OrdinalIgnoreCase)))
                        return i;
            return -1;
        }

        /// <summary>
        /// The transform's path below root, names joined with '/': "Doors/Left".
        /// </summary>
        static string PathOf(Transform t, Transform root)
        {
            StringBuilder b = new StringBuilder(t.name);
            for (Transform p = t.parent; p != null && p != root; p = p.parent) b.Insert(0, p.name + "/");
            return b.ToString();
        }

        /// <summary>
        /// A material's name without the " (Instance)" that copies made through Renderer.material
        /// add.
        /// </summary>
        static string BareName(string n)
        {
            const string inst = " (Instance)";
            while (n != null && n.EndsWith(inst, System.StringComparison.Ordinal)) n = n.Substring(0, n.Length - inst.Length);
            return n ?? "";
        }
    }
}
