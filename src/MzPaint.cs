/*
 * Paints vehicles from the items in their cosmetic slots. Load reads a zone list per vehicle class
 * from config text files. Harmony patches then give vehicle item values two slots per zone, and a
 * client-only component rescans vehicles every 0.75s. For each vehicle, Read turns its slots into
 * colour and finish arrays, and MzPaintKit.Apply applies them to the vehicle's object, with a
 * per-entity signature deciding when to rebuild and Reset undoing vehicles that disappear. The UI
 * patches show a dedicated grid instead of the vanilla one, limit colours to even slots and
 * finishes to odd ones, route shift-clicks, and label cells. Boot installs everything, while
 * ZonesFor also triggers Load, so zone lookups work before Boot runs.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BriteNor
{
    // Paints our vehicles from their cosmetic slots.
    //
    // Each vehicle class lists its paint zones in a config file. A vehicle gets
    // two cosmetic slots per zone: even slots take a colour (any modifier with
    // a TintColor for the vehicle), odd slots take a finish (an item with an
    // MzFinish property). The vehicle screen shows a dedicated grid for them.
    public class MzPaint : MonoBehaviour
    {
        /// <summary>
        /// The single scanner component, created by Boot only on clients; it stays null on a
        /// dedicated server.
        /// </summary>
        public static MzPaint Inst;

        // One zone list per vehicle class, from the PellavioPaint.txt files.
        static readonly Dictionary<string, List<MzPaintKit.Zone>> zones =
            new Dictionary<string, List<MzPaintKit.Zone>>(System.StringComparer.OrdinalIgnoreCase);

        // item class name -> vehicle class name.
        static readonly Dictionary<string, string> itemToClass =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards the Harmony patching so repeated Boot calls patch only once.
        /// </summary>
        static bool patched;
        /// <summary>
        /// Set before reading, so a config that throws part-way is never read again and keeps
        /// whatever classes parsed before the failure.
        /// </summary>
        static bool loaded;
        /// <summary>
        /// Cached paint shader; shaderTried makes the search run once per session, so a missing
        /// shader is not searched for on every apply.
        /// </summary>
        static Shader shader;
        static bool shaderTried;
        // Every vehicle we have dressed, keyed by entity id, owning the States so
        // nothing of ours is left on a car that is removed.
        class Painted { public MzPaintKit.State St = new MzPaintKit.State(); public string Sig = ""; }
        /// <summary>
        /// Keyed by entityId. ApplyTo creates entries, Update resets and removes those whose entity
        /// left the world, and Report only reads them.
        /// </summary>
        static readonly Dictionary<int, Painted> painted = new Dictionary<int, Painted>();
        /// <summary>
        /// Reflection handle used by TintOf; the out value arrives in the third slot of the
        /// argument array, and when the handle is null nothing ever counts as a colour.
        /// </summary>
        static readonly MethodInfo propOv = AccessTools.Method(typeof(ItemClassModifier), "GetPropertyOverride");
        /// <summary>
        /// Caps the detailed per-apply log at 300 lines for the session.
        /// </summary>
        static int applied;
        /// <summary>
        /// Time.time at which Update may scan next; it starts at 0, so the first frame scans at
        /// once.
        /// </summary>
        float next;

        // The dedicated colour grid and the vanilla cosmetic grid.
        public const string GridId = "mzcosmeticparts";
        /// <summary>
        /// These ids are compared with ViewComponent.ID to tell our grid from the vanilla one when
        /// both sit under the same parent.
        /// </summary>
        public const string VanillaGridId = "cosmeticparts";

        /// <summary>
        /// Loads zones first, so the patches below find them, then patches once, then creates the
        /// client scanner.
        /// </summary>
        public static void Boot()
        {
            Load();
            if (!patched)
            {
                patched = true;
                Harmony h = new Harmony("pellavio.paint.Core");

                // Every patch goes through Try, so a target method that cannot be found only logs
                // a warning and the remaining patches are still applied. This prefix grows the
                // item value before the vehicle stores it.
                Try(() => h.Patch(AccessTools.Method(typeof(Vehicle), nameof(Vehicle.SetItemValue)),
                    prefix: new HarmonyMethod(typeof(MzPaint), nameof(PreSetItemValue))), "SetItemValue");
                // Matches the exact six-parameter constructor, so every item value built through
                // it is checked and, if it belongs to one of our vehicles, grown.
                Try(() => h.Patch(AccessTools.Constructor(typeof(ItemValue),
                        new[] { typeof(int), typeof(int), typeof(int), typeof(bool), typeof(string[]), typeof(float) }, false),
                    postfix: new HarmonyMethod(typeof(MzPaint), nameof(PostNewItemValue))), "ItemValue");
                // Runs after the game colours a vehicle, so our paint is reapplied over it.
                Try(() => h.Patch(AccessTools.Method(typeof(Vehicle), "SetColors"),
                    postfix: new HarmonyMethod(typeof(MzPaint), nameof(PostSetColors))), "SetColors");
                // Hooks a new item being set on the vanilla grid, so it can be passed on to ours.
                Try(() => h.Patch(AccessTools.PropertySetter(typeof(XUiC_ItemCosmeticStackGrid), "CurrentItem"),
                    postfix: new HarmonyMethod(typeof(MzPaint), nameof(PostGridItem))), "grid item");
                Try(() => h.Patch(AccessTools.Method(typeof(XUiC_ItemCosmeticStackGrid), "Update"),
                    postfix: new HarmonyMethod(typeof(MzPaint), nameof(PostGridUpdate))), "grid update");
                Try(() => h.Patch(AccessTools.Method(typeof(XUiC_ItemCosmeticStack), "CanSwap"),
                    postfix: new HarmonyMethod(typeof(MzPaint), nameof(PostCanSwap))), "CanSwap");
                Try(() => h.Patch(AccessTools.Method(typeof(XUiM_AssembleItem), "AddPartToItem"),
                    prefix: new HarmonyMethod(typeof(MzPaint), nameof(PreAddPart))), "AddPartToItem");
                Try(() => h.Patch(AccessTools.Method(typeof(XUiC_ItemCosmeticStackGrid), "HandleSlotChangedEvent"),
                    prefix: new HarmonyMethod(typeof(MzPaint), nameof(PreSlotChanged))), "slot changed");
                Try(() => h.Patch(AccessTools.Method(typeof(XUiC_BasePartStack), "GetBindingValueInternal"),
                    postfix: new HarmonyMethod(typeof(MzPaint), nameof(PostBinding))), "binding");
            }

            // A dedicated server has nothing to render, so no scanner; the Inst check stops a
            // second Boot from adding another.
            if (!GameManager.IsDedicatedServer && Inst == null)
            {
                GameObject go = new GameObject("PellavioPaint");
                // Keeps the scanner alive across scene loads.
                DontDestroyOnLoad(go);
                Inst = go.AddComponent<MzPaint>();
            }
        }

        /// <summary>
        /// Runs one patch step; an exception is logged with its label and swallowed, so Boot
        /// continues.
        /// </summary>
        static void Try(System.Action a, string what)
        {
            try { a(); }
            catch (System.Exception e) { Log.Warning("[PellavioPaint] patch " + what + ": " + e.Message); }
        }

        static void Load()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                // Without our own registration the core config is skipped, but other mods' files
                // are still read.
                string dir = MzCoreReg.Self != null ? MzCoreReg.Self.Path : null;
                // Our file is read before the mods' files; since ReadLines assigns zones[cls], a
                // later file that lists the same class replaces the earlier zones.
                if (dir != null) ReadLines(System.IO.Path.Combine(dir, "Config/PellavioPaint.txt"));
                // Other mods list their vehicles' zones in a PellavioVehicle.txt of their own.
                foreach (Mod mod in ModManager.GetLoadedMods())
                {
                    if (mod == null || string.IsNullOrEmpty(mod.Path)) continue;
                    string f = System.IO.Path.Combine(mod.Path, "PellavioVehicle.txt");
                    if (System.IO.File.Exists(f)) ReadLines(f);
                }
            }
            catch (System.Exception e) { Log.Warning("[PellavioPaint] config: " + e.Message); }
            // Logged even after a config exception, and counts only the classes that parsed.
            Log.Out("[PellavioPaint] paint zones for " + zones.Count + " vehicle classes");
        }

        /// <summary>
        /// Reads "key = value" lines. Lines starting with '#', lines without '=' and lines starting
        /// with '=' are skipped, and only keys beginning "paint." are used. A line that ParseZones
        /// rejects logs a warning and skips only that class.
        /// </summary>
        static void ReadLines(string f)
        {
            if (!System.IO.File.Exists(f)) return;
            foreach (string raw in System.IO.File.ReadAllLines(f))
            {
                if (raw.StartsWith("#")) continue;
                int eq = raw.IndexOf('=');
                if (eq <= 0) continue;
                string key = raw.Substring(0, eq).Trim();
                if (!key.StartsWith("paint.")) continue;
                // Six is the length of "paint.", so the key "paint.MzVan1" gives the class
                // "MzVan1"; the dictionary ignores case, so "mzvan1" would replace it.
                string cls = key.Substring(6);
                try { zones[cls] = MzPaintKit.ParseZones(raw.Substring(eq + 1).Trim()); }
                catch (System.Exception e) { Log.Warning("[PellavioPaint] " + cls + ": " + e.Message); }
            }
        }

        /// <summary>
        /// Returns null for a null or unknown class, which every caller treats as "not paintable".
        /// </summary>
        public static List<MzPaintKit.Zone> ZonesFor(string cls)
        {
            Load();
            List<MzPaintKit.Zone> z;
            return cls != null && zones.TryGetValue(cls, out z) ? z : null;
        }

        /// <summary>
        /// Returns the entity class name of the vehicle's entity; a missing entity or any exception
        /// gives null, which ZonesFor maps to no zones.
        /// </summary>
        static string ClassOf(Vehicle v)
        {
            try
            {
                EntityVehicle ev = v.entity;
                return ev != null && ev.EntityClass != null ? ev.EntityClass.entityClassName : null;
            }
            catch { return null; }
        }

        // Two cosmetic slots per zone: a colour and a finish.
        public static int SlotsFor(string cls)
        {
            List<MzPaintKit.Zone> z = ZonesFor(cls);
            // For example, a class with 2 zones gets 4 slots; an unknown class gets 0, which Grow
            // ignores.
            return z != null ? z.Count * 2 : 0;
        }

        // "MzVan1Placeable" -> "MzVan1", when MzVan1 is one of our vehicles.
        static string ClassOfItem(ItemClass ic)
        {
            // Only item names ending in "Placeable" can map to a vehicle class.
            if (ic == null) return null;
            string n = ic.Name;
            if (n == null || !n.EndsWith("Placeable", System.StringComparison.OrdinalIgnoreCase))
                return null;
            string cached;
            // Misses are cached as null too, so each item name scans the zone keys at most once;
            // this holds because Load fills zones only once.
            if (itemToClass.TryGetValue(n, out cached)) return cached;
            // Nine is the length of "Placeable": "MzVan1Placeable" (15 characters) keeps its first
            // 6, "MzVan1".
            string cls = n.Substring(0, n.Length - 9);
            string found = null;
            Load();
            // The case-insensitive scan returns the class name as spelled in the zone table, not
            // as spelled in the item name.
            foreach (string c in zones.Keys)
                if (string.Equals(c, cls, System.StringComparison.OrdinalIgnoreCase)) { found = c; break; }
            itemToClass[n] = found;
            return found;
        }

        /// <summary>
        /// True only for placeable items whose vehicle class has paint zones.
        /// </summary>
        public static bool IsPaintItem(ItemClass ic) { return ClassOfItem(ic) != null; }

        // Gives the item enough cosmetic slots for every zone.
        static void Grow(ItemValue iv, int n)
        {
            // Only grows the slot count, never shrinks it, so slots already beyond n keep their
            // mods.
            if (iv != null && n > 0 && iv.CosmeticModCount < n) iv.ResizeCosmeticMods(n);
        }

        /// <summary>
        /// As a prefix, this makes the slots exist before the vehicle reads the item value; on
        /// failure it logs, and the game call still runs.
        /// </summary>
        public static void PreSetItemValue(Vehicle __instance, ItemValue _itemValue)
        {
            try { Grow(_itemValue, SlotsFor(ClassOf(__instance))); }
            catch (System.Exception e) { Log.Warning("[PellavioPaint] slots: " + e.Message); }
        }

        /// <summary>
        /// Runs for every item value built with the patched constructor, so it stays cheap:
        /// ClassOfItem is cached, and exceptions are swallowed so creating the item never fails
        /// here.
        /// </summary>
        public static void PostNewItemValue(ItemValue __instance)
        {
            try
            {
                // Items with no cosmetic slots at all are left unchanged.
                if (__instance.CosmeticModCount <= 0) return;
                // Only stacks whose item is one of our vehicles are grown.
                string cls = ClassOfItem(__instance.ItemClass);
                if (cls != null) Grow(__instance, SlotsFor(cls));
            }
            catch { }
        }

        // A finish declares MzFinish.
        public static bool IsFinish(ItemClass ic)
        {
            // Checks only that the key exists; Read later looks up its value in
            // MzPaintKit.Finishes.
            return ic != null && ic.Properties != null && ic.Properties.Values.ContainsKey("MzFinish");
        }

        // A colour is any modifier that is not a finish and has a TintColor for the host.
        public static bool IsColour(ItemClass ic, string host)
        {
            // The finish test comes first, so an item with both MzFinish and a TintColor counts
            // only as a finish.
            return ic is ItemClassModifier && !IsFinish(ic) && TintOf(ic, host) != null;
        }

        /// <summary>
        /// Gets the host's TintColor override as "r,g,b" and parses it with the invariant culture.
        /// Fewer than three parts, an empty value, no override or a parse error all give null, and
        /// extra parts are ignored.
        /// </summary>
        static Color? TintOf(ItemClass ic, string host)
        {
            try
            {
                object[] a = { "TintColor", host ?? "", null };
                if (propOv != null && (bool)propOv.Invoke(ic, a))
                {
                    string s = a[2] as string;
                    if (s != null && s.Length > 0)
                    {
                        string[] x = s.Split(',');
                        if (x.Length < 3) return null;
                        float r = float.Parse(x[0], CultureInfo.InvariantCulture);
                        float g = float.Parse(x[1], CultureInfo.InvariantCulture);
                        float b = float.Parse(x[2], CultureInfo.InvariantCulture);
                        // If any part is above 1, all three are read as 0–255: "255,128,0" becomes
                        // (1, 0.50, 0). "1,0.5,0" is already 0–1 and is kept as it is. Alpha is
                        // always 1.
                        if (r > 1f || g > 1f || b > 1f) { r /= 255f; g /= 255f; b /= 255f; }
                        return new Color(r, g, b, 1f);
                    }
                }
            }
            catch { }
            return null;
        }

        // Colours then finishes, in zone order, first come first served.
        public static void Read(ItemValue iv, int zoneCount,
            Color?[] dyes, MzPaintKit.Finish[] fins, out string sig)
        {
            // Colours and finishes are counted by kind, not by slot position. The nth colour found
            // goes to zone n wherever it sits: with a colour in slot 0, a finish in slot 1 and a
            // finish in slot 3, dyes[0], fins[0] and fins[1] are set and dyes[1] stays null.
            int zone = 0, fin = 0;
            StringBuilder s = new StringBuilder();
            // The TintColor override is looked up under the host item's name.
            string host = iv.ItemClass != null ? iv.ItemClass.Name : "";
            for (int m = 0; m < iv.CosmeticModCount; m++)
            {
                ItemValue mv = iv.GetCosmeticMod(m);
                // Empty slots and classless items add nothing to the arrays or to the signature.
                if (mv == null || mv.IsEmpty() || mv.ItemClass == null) continue;
                ItemClass ic = mv.ItemClass;
                if (IsFinish(ic))
                {
                    MzPaintKit.Finish fn;
                    // A finish whose MzFinish id is unknown, or that lies beyond zoneCount, still
                    // uses up its index, leaving that zone's finish null.
                    if (fin < zoneCount &&
                        MzPaintKit.Finishes.TryGetValue(ic.Properties.Values["MzFinish"], out fn))
                    { fins[fin] = fn; s.Append('f').Append(fin).Append(fn.Id); }
                    fin++;
                }
                else
                {
                    Color? tint = TintOf(ic, host);
                    // A modifier with no tint for this host is skipped without using up a zone.
                    if (tint != null)
                    {
                        if (zone < zoneCount)
                        {
                            dyes[zone] = tint;
                            // Each accepted entry goes into the signature, for example "c0FF0000";
                            // any change of colour, finish or zone order changes sig.
                            s.Append('c').Append(zone).Append(ColorUtility.ToHtmlStringRGB(tint.Value));
                        }
                        zone++;
                    }
                }
            }
            // dyes and fins are only written to, never cleared, so callers pass fresh arrays of at
            // least zoneCount entries.
            sig = s.ToString();
        }

        static Shader GetShader()
        {
            // Searches once per session, even if an exception cut the search short, so the shader
            // can stay null.
            if (shaderTried) return shader;
            shaderTried = true;
            string how = "";
            try
            {
                // The game's loader first, then any loaded bundle, then our
                // bundle file, then Shader.Find. Without it the paint is colour only.
                if (MzCoreReg.Self != null)
                {
                    try
                    {
                        shader = DataLoader.LoadAsset<Shader>("#@modfolder(" + MzCoreReg.Self.Name +
                            "):Resources/mzpaint.unity3d?assets/pellavio/corepaint/mzvehiclepaint.shader");
                        if (shader != null) how = "game loader";
                    }
                    catch (System.Exception gex) { Log.Warning("[PellavioPaint] shader via game loader: " + gex.Message); }
                }
                if (shader == null)
                {
                    foreach (AssetBundle ab in AssetBundle.GetAllLoadedAssetBundles())
                    {
                        // Streamed scene bundles cannot load assets, so they are skipped.
                        if (ab == null || ab.isStreamedSceneAssetBundle) continue;
                        if (!ab.Contains("assets/pellavio/corepaint/mzvehiclepaint.shader")) continue;
                        shader = ab.LoadAsset<Shader>("assets/pellavio/corepaint/mzvehiclepaint.shader");
                        if (shader != null) { how = "loaded bundle"; break; }
                    }
                }
                if (shader == null)
                {
                    string f = MzCoreReg.Self != null ?
                        System.IO.Path.Combine(MzCoreReg.Self.Path, "Resources/mzpaint.unity3d") : null;
                    // Reached only when no loaded bundle held the shader; the bundle loaded here
                    // stays loaded.
                    if (f != null && System.IO.File.Exists(f))
                    {
                        AssetBundle ab = AssetBundle.LoadFromFile(f);
                        if (ab != null)
                        {
                            shader = ab.LoadAsset<Shader>("assets/pellavio/corepaint/mzvehiclepaint.shader");
                            if (shader != null) how = "file";
                        }
                    }
                }
                if (shader == null)
                {
                    shader = Shader.Find("Pellavio/VehiclePaint");
                    if (shader != null) how = "Shader.Find";
                }
                // A shader that loaded but is not supported is still cached and returned; only the
                // log marks it.
                Log.Out("[PellavioPaint] shader " + (shader != null
                    ? (shader.isSupported ? "loaded (" + how + ")" : "not supported here: colour only")
                    : "missing: colour only"));
            }
            catch (System.Exception e) { Log.Warning("[PellavioPaint] shader: " + e.Message); }
            return shader;
        }

        /// <summary>
        /// Runs after the game sets a vehicle's colours. For our classes, it whites out each part's
        /// "paint" renderer so the game's tint no longer shows, then forces our paint back on.
        /// </summary>
        public static void PostSetColors(Vehicle __instance)
        {
            try
            {
                List<MzPaintKit.Zone> z = ZonesFor(ClassOf(__instance));
                if (z == null) return;
                // Drop any tint the game put on the parts' "paint" transforms.
                try
                {
                    // The inner try lets a failing part skip only the whitening, so painting still
                    // happens.
                    foreach (VehiclePart p in __instance.GetParts())
                    {
                        Transform t = p != null ? p.GetTransform("paint") : null;
                        if (t == null) continue;
                        Renderer r = t.GetComponentInChildren<Renderer>(true);
                        // Renderer.material gives that renderer its own material instance, so the
                        // white does not spread to other vehicles that share the asset.
                        if (r != null) r.material.color = Color.white;
                    }
                }
                catch { }
                // The server still whites out the parts, but only clients paint.
                if (!GameManager.IsDedicatedServer) ApplyTo(__instance.entity, z, true);
            }
            catch (System.Exception e) { Log.Warning("[PellavioPaint] SetColors: " + e.Message); }
        }

        // Dress one vehicle. Called from SetColors and from the Update scan every
        // 0.75s; a signature check keeps it from rebuilding while nothing has
        // changed. Owns a per-entity State.
        static void ApplyTo(EntityVehicle ev, List<MzPaintKit.Zone> z, bool force)
        {
            if (ev == null) return;
            Vehicle v = ev.GetVehicle();
            // Vehicles without an item value have no slots to read and are left untouched.
            if (v == null || v.itemValue == null) return;
            Color?[] dyes = new Color?[z.Count];
            MzPaintKit.Finish[] fins = new MzPaintKit.Finish[z.Count];
            string sig;
            Read(v.itemValue, z.Count, dyes, fins, out sig);
            Painted p;
            // The entry is created even when nothing is applied, so Update can later reset and
            // forget it.
            if (!painted.TryGetValue(ev.entityId, out p))
            {
                p = new Painted();
                painted[ev.entityId] = p;
            }
            // The 0.75s scan passes force false, so an unchanged signature costs one Read and no
            // rebuild.
            if (!force && p.Sig == sig) return;
            // An empty reading on a vehicle that was never painted changes nothing.
            if (p.Sig == sig && sig.Length == 0) return;
            p.Sig = sig;
            // The per-entity State goes along so the kit can track what it made on this vehicle;
            // Describe lists those materials and Reset later undoes them.
            MzPaintKit.Apply(ev.gameObject, z, dyes, fins, GetShader(), p.St);
            if (applied < 300)
            {
                applied++;
                Log.Out("[PellavioPaint] " + Describe(ev, z, dyes, fins, p.St));
            }
        }

        /// <summary>
        /// Two decimals with the invariant culture, so logs read the same in every locale.
        /// </summary>
        static string F(float v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Glow, hue shift and candy depth appear only when above zero; camo appears only in mode
        /// 7.
        /// </summary>
        static string FinText(MzPaintKit.Finish f)
        {
            return f == null ? "none"
                : f.Id + " (mode " + f.Mode + ", metal " + F(f.Metal) + ", smooth " + F(f.Smooth) +
                  (f.Glow > 0f ? ", glow " + F(f.Glow) : "") +
                  (f.Iri > 0f ? ", hue shift " + F(f.Iri) : "") +
                  (f.Deep > 0f ? ", candy depth " + F(f.Deep) : "") +
                  (f.Mode == 7 ? ", camo " + f.Camo : "") + ")";
        }

        /// <summary>
        /// Builds one log line. The first zone is "primary" and every later zone "secondary", and a
        /// zone with no dye shows "factory".
        /// </summary>
        static string Describe(EntityVehicle ev, List<MzPaintKit.Zone> z, Color?[] dyes,
            MzPaintKit.Finish[] fins, MzPaintKit.State st)
        {
            StringBuilder b = new StringBuilder();
            b.Append(ev.EntityClass.entityClassName).Append(" #").Append(ev.entityId).Append(':');
            for (int i = 0; i < z.Count; i++)
            {
                b.Append(i == 0 ? " primary" : "; secondary")
                    .Append(" colour ").Append(dyes[i].HasValue
                        ? "#" + ColorUtility.ToHtmlStringRGB(dyes[i].Value) : "factory")
                    .Append(", finish ").Append(FinText(fins[i]));
            }
            int n = 0;
            // The set collapses materials with identical settings, so 12 materials with the same
            // finish print one description but a count of 12.
            HashSet<string> modes = new HashSet<string>();
            foreach (Material m in st.Made)
            {
                if (m == null) continue;
                n++;
                // A material without _Mode is described as colour only, with its shader's name.
                if (!m.HasProperty("_Mode")) { modes.Add("colour only (" + m.shader.name + ")"); continue; }
                // A _UseFinish above 0.5 counts as finish on; otherwise only the dye is shown.
                modes.Add((m.GetFloat("_UseFinish") > 0.5f
                    ? "mode " + F(m.GetFloat("_Mode")) + " metal " + F(m.GetFloat("_Metal")) + " smooth " + F(m.GetFloat("_Smooth")) +
                      " glow " + F(m.GetFloat("_Glow")) + " hue " + F(m.GetFloat("_Iri")) + " depth " + F(m.GetFloat("_Deep")) + " camo " + F(m.GetFloat("_Camo"))
                    : "no finish") + " dye #" + ColorUtility.ToHtmlStringRGBA(m.GetColor("_Dye")));
            }
            b.Append(" | on the vehicle: ").Append(n).Append(" painted materials, ").Append(string.Join(" / ", modes));
            return b.ToString();
        }

        // The paint of the vehicle the player rides, or the nearest paintable
        // one within 15 m.
        public static string Report()
        {
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (w == null) return "No world loaded.";
            EntityPlayerLocal p = w.GetPrimaryPlayer();
            if (p == null) return "No local player.";
            EntityVehicle ev = p.AttachedToEntity as EntityVehicle;
            // The ridden vehicle is used only if its class has zones; otherwise the nearest zoned
            // vehicle strictly closer than 15 m is used, so one exactly 15 m away is not found.
            float d = 15f;
            if (ev == null || ZonesFor(ev.EntityClass != null ? ev.EntityClass.entityClassName : null) == null)
            {
                ev = null;
                foreach (Entity e in w.Entities.list)
                {
                    EntityVehicle c = e as EntityVehicle;
                    if (c == null || c.EntityClass == null || ZonesFor(c.EntityClass.entityClassName) == null) continue;
                    float dd = Vector3.Distance(c.position, p.position);
                    if (dd < d) { d = dd; ev = c; }
                }
            }
            if (ev == null) return "No paintable Pellavio vehicle within 15 m.";
            // z is never null here, because every chosen vehicle passed ZonesFor.
            List<MzPaintKit.Zone> z = ZonesFor(ev.EntityClass.entityClassName);
            Vehicle v = ev.GetVehicle();
            StringBuilder b = new StringBuilder();
            // Shows the cached shader state without triggering a load; before any apply it reads
            // "not loaded yet".
            b.Append("Shader: ").Append(shader != null
                ? shader.name + (shader.isSupported ? "" : " (not supported: colour only)")
                : (shaderTried ? "missing (colour only)" : "not loaded yet")).Append('\n');
            if (v != null && v.itemValue != null)
            {
                ItemValue iv = v.itemValue;
                b.Append("Slots (").Append(iv.CosmeticModCount).Append("):\n");
                for (int i = 0; i < iv.CosmeticModCount; i++)
                {
                    ItemValue mv = iv.GetCosmeticMod(i);
                    // Even slots are colours, odd slots finishes.
                    string role = (i & 1) == 0 ? (i < 2 ? "Colour" : "Colour 2") : (i < 2 ? "Finish" : "Finish 2");
                    b.Append("  ").Append(i).Append(' ').Append(role).Append(": ")
                        .Append(mv == null || mv.IsEmpty() || mv.ItemClass == null ? "empty" : mv.ItemClass.Name)
                        .Append('\n');
                }
                Color?[] dyes = new Color?[z.Count];
                MzPaintKit.Finish[] fins = new MzPaintKit.Finish[z.Count];
                string sig;
                Read(iv, z.Count, dyes, fins, out sig);
                Painted pp;
                painted.TryGetValue(ev.entityId, out pp);
                // A vehicle never dressed gets an empty State, so the report shows 0 painted
                // materials.
                b.Append(Describe(ev, z, dyes, fins, pp != null ? pp.St : new MzPaintKit.State()));
            }
            return b.ToString();
        }

        // Every 0.75s: dress every loaded vehicle that has paint zones, then
        // reset and forget anything we dressed that is gone.
        public MzPaint() { }

        /// <summary>
        /// Reused between scans, and needed because entries cannot be removed from painted while
        /// its Keys are being enumerated.
        /// </summary>
        readonly List<int> gone = new List<int>();

        void Update()
        {
            // Throttles the scan to once every 0.75s of game time.
            if (Time.time < next) return;
            next = Time.time + 0.75f;
            try
            {
                World w = GameManager.Instance != null ? GameManager.Instance.World : null;
                if (w == null) return;
                // Holds every zoned vehicle still in the world this scan; painted ids missing from
                // it are treated as gone.
                HashSet<int> seen = new HashSet<int>();
                foreach (Entity e in w.Entities.list)
                {
                    EntityVehicle ev = e as EntityVehicle;
                    if (ev == null || ev.EntityClass == null) continue;
                    List<MzPaintKit.Zone> z = ZonesFor(ev.EntityClass.entityClassName);
                    if (z == null) continue;
                    seen.Add(ev.entityId);
                    ApplyTo(ev, z, false);
                }
                gone.Clear();
                foreach (int id in painted.Keys) if (!seen.Contains(id)) gone.Add(id);
                foreach (int id in gone)
                {
                    // Resets before removing, so the kit can undo what it made for that entity
                    // before its State is dropped.
                    MzPaintKit.Reset(painted[id].St);
                    painted.Remove(id);
                }
            }
            catch (System.Exception e)
            {
                // Only failures on every 600th frame are logged, so a failure that repeats every
                // scan cannot flood the log.
                if (Time.frameCount % 600 == 0) Log.Warning("[PellavioPaint] update: " + e.Message);
            }
        }

        // ---- The dedicated colour grid ----------------------------------

        static XUiController FindAncestorGrid(XUiController c)
        {
            // Starts at c itself and walks up the Parent chain to the first cosmetic grid that has
            // a view.
            for (XUiController x = c; x != null; x = x.Parent)
                if (x is XUiC_ItemCosmeticStackGrid && x.ViewComponent != null) return x;
            return null;
        }

        /// <summary>
        /// True only inside the grid whose view id is GridId.
        /// </summary>
        static bool InMzGrid(XUiController c)
        {
            XUiController grid = FindAncestorGrid(c);
            return grid != null && grid.ViewComponent.ID == GridId;
        }

        // The vanilla grid hands its item on to ours.
        public static void PostGridItem(XUiC_ItemCosmeticStackGrid __instance, ItemStack value)
        {
            try
            {
                // Acts only when the vanilla grid receives an item and the two grids share a
                // parent.
                if (__instance.ViewComponent == null || __instance.ViewComponent.ID != VanillaGridId
                    || __instance.Parent == null) return;
                XUiC_ItemCosmeticStackGrid mine = __instance.Parent.GetChildById(GridId) as XUiC_ItemCosmeticStackGrid;
                if (mine == null || mine == __instance) return;
                // Setting mine.CurrentItem runs this postfix again for our grid, but it returns at
                // once because that grid's id is not the vanilla one.
                mine.AssembleWindow = __instance.AssembleWindow;
                mine.CurrentItem = value;
            }
            catch (System.Exception e) { Log.Warning("[PellavioPaint] grid: " + e.Message); }
        }

        // Shows our grid for our items with more than one cosmetic slot, and
        // the vanilla grid otherwise.
        public static void PostGridUpdate(XUiC_ItemCosmeticStackGrid __instance)
        {
            try
            {
                XUiView v = __instance.ViewComponent;
                if (v == null) return;
                string id = v.ID;
                // Runs for both grids each update, so whichever updates first sets both
                // visibilities.
                if (id != GridId && id != VanillaGridId) return;
                XUiController parent = __instance.Parent;
                if (parent == null) return;
                XUiC_ItemCosmeticStackGrid mine = parent.GetChildById(GridId) as XUiC_ItemCosmeticStackGrid;
                XUiC_ItemCosmeticStackGrid vanilla = parent.GetChildById(VanillaGridId) as XUiC_ItemCosmeticStackGrid;
                if (mine == null || vanilla == null || mine.ViewComponent == null || vanilla.ViewComponent == null) return;
                // The vanilla grid's item wins, since PostGridItem copies it into ours.
                ItemStack host = vanilla.CurrentItem ?? mine.CurrentItem;
                bool showMine = host != null && host.itemValue != null &&
                                host.itemValue.CosmeticModCount > 1 && IsOurs(host);
                // Visibility is written only when it differs, so a frame with no change writes
                // nothing.
                if (mine.ViewComponent.IsVisible != showMine) mine.ViewComponent.IsVisible = showMine;
                if (vanilla.ViewComponent.IsVisible == showMine) vanilla.ViewComponent.IsVisible = !showMine;
            }
            catch { }
        }

        // Logs at most 40 lines.
        static int said;
        /// <summary>
        /// Logs at most 40 lines per session, shared by all UI logging.
        /// </summary>
        static void Say(string m)
        {
            if (said < 40) { said++; Log.Out("[PellavioPaint] " + m); }
        }

        // One of our paint items, or a vehicle with more than one cosmetic slot.
        static bool IsOurs(ItemStack host)
        {
            if (host == null || host.itemValue == null) return false;
            ItemClass ic = host.itemValue.ItemClass;
            if (ic == null) return false;
            if (IsPaintItem(ic)) return true;
            return host.itemValue.CosmeticModCount > 1 &&
                   ic.HasAnyTags(FastTags<TagGroup.Global>.Parse("vehicle"));
        }

        // On our items a finish fits odd slots and a colour even slots, when
        // the host can take the modifier. Other items never take a finish.
        public static void PostCanSwap(XUiC_ItemCosmeticStack __instance,
            ItemStack stack, ref bool __result)
        {
            try
            {
                // The host is the item open in the assemble view, not the slot's own contents.
                XUiM_AssembleItem asm = __instance.xui.AssembleItem;
                ItemStack host = asm.CurrentItem;
                if (host == null || host.itemValue == null) return;
                ItemClass hc = host.itemValue.ItemClass;
                ItemClassModifier modf = stack != null && stack.itemValue != null
                    ? stack.itemValue.ItemClass as ItemClassModifier : null;
                // Stacks that are not modifiers keep the game's answer.
                if (modf == null) return;
                bool finish = IsFinish(modf);
                if (!IsOurs(host))
                {
                    // On other items a finish is always refused and every other modifier keeps the
                    // game's answer.
                    if (finish) __result = false;
                    return;
                }
                bool oddSlot = (__instance.SlotNumber & 1) == 1;
                bool baseAns = __result;
                // The tag test can grant a swap the game refused, or refuse one it allowed. For
                // example, a finish on slot 3 of our van is accepted only when the van has one of
                // its installable tags and none of its disallowed ones.
                bool wears = hc.HasAnyTags(modf.InstallableTags) && !hc.HasAnyTags(modf.DisallowedTags);
                if (finish)
                {
                    __result = oddSlot && wears;
                }
                else if (IsColour(modf, hc.Name))
                {
                    __result = !oddSlot && wears;
                }
                else return; // neither: keep whatever the base said
                Say("slot " + __instance.SlotNumber + " " + modf.Name + " on " + hc.Name
                    + ": " + (__result ? "yes" : "no") + " (game said "
                    + (baseAns ? "yes" : "no") + ")");
            }
            catch (System.Exception e) { Log.Warning("[PellavioPaint] CanSwap: " + e.Message); }
        }

        // A shift-click of a colour or finish onto one of our items goes into
        // the first empty slot of its kind (colours even, finishes odd). Other
        // items refuse a finish; everything else is left to the game.
        public static bool PreAddPart(XUiM_AssembleItem __instance, ItemStack _partStack,
            ref ItemStack _resultStack, ref bool __result)
        {
            try
            {
                ItemStack host = __instance.CurrentItem;
                // An empty host or part is left to the game.
                if (host == null || host.IsEmpty() || _partStack == null || _partStack.IsEmpty()) return true;
                ItemClassModifier modf = _partStack.itemValue.ItemClass as ItemClassModifier;
                if (modf == null) return true;
                ItemClass hc = host.itemValue.ItemClass;
                bool finish = IsFinish(modf);
                if (!IsOurs(host))
                {
                    if (!finish) return true;
                    // Returning false skips the game's method; handing back the whole part stack
                    // with false means nothing was used.
                    _resultStack = _partStack;
                    __result = false;
                    return false;
                }
                // Modifiers that are neither colour nor finish go through the game's own path.
                if (!finish && !IsColour(modf, hc.Name)) return true;
                _resultStack = _partStack;
                __result = false;
                if (!hc.HasAnyTags(modf.InstallableTags) || hc.HasAnyTags(modf.DisallowedTags))
                {
                    Say("shift " + modf.Name + " on " + hc.Name + ": not installable");
                    return false;
                }
                ItemValue iv = host.itemValue;
                // Finishes look at slots 1, 3, 5…, colours at 0, 2, 4…, and the first empty one
                // takes the part.
                for (int slot = finish ? 1 : 0; slot < iv.CosmeticModCount; slot += 2)
                {
                    ItemValue cur = iv.GetCosmeticMod(slot);
                    if (cur != null && !cur.IsEmpty()) continue;
                    // The used fraction is taken before the slot changes and written back after
                    // the refresh. For example, with 0.8 uses left and MaxUseTimes 500, UseTimes
                    // becomes 100, so the host keeps its wear.
                    float used = 1f - iv.PercentUsesLeft;
                    // A clone is stored, so the slot does not share the stack's item value.
                    iv.SetCosmeticMod(slot, _partStack.itemValue.Clone());
                    if (__instance.CurrentItemStackController != null)
                        XUiC_AssembleWindowGroup.GetWindowGroup(__instance.CurrentItemStackController.xui).ItemStack = host;
                    if (__instance.CurrentEquipmentStackController != null)
                        XUiC_AssembleWindowGroup.GetWindowGroup(__instance.CurrentEquipmentStackController.xui).ItemStack = host;
                    __instance.RefreshAssembleItem();
                    if (iv.MaxUseTimes > 0) iv.UseTimes = (int)(used * iv.MaxUseTimes);
                    if (__instance.AssembleWindow != null)
                    {
                        __instance.AssembleWindow.ItemStack = host;
                        __instance.AssembleWindow.OnChanged();
                    }
                    // One item is used; the rest go back, or an empty stack when that was the last
                    // one.
                    ItemStack left = _partStack.Clone();
                    left.count--;
                    _resultStack = left.count > 0 ? left : ItemStack.Empty;
                    __result = true;
                    Say("shift " + modf.Name + " on " + hc.Name + ": slot " + slot);
                    return false;
                }
                // With no empty slot of the right kind, the shift-click is refused and the part
                // stays in the player's stack.
                Say("shift " + modf.Name + " on " + hc.Name + ": no empty " + (finish ? "finish" : "colour") + " slot");
                return false;
            }
            catch (System.Exception e)
            {
                Log.Warning("[PellavioPaint] add part: " + e.Message);
                // On an exception the game's own method runs instead.
                return true;
            }
        }

        // Logs what changes in our grid's slots.
        public static void PreSlotChanged(XUiC_ItemCosmeticStackGrid __instance, int slotNumber, ItemStack stack)
        {
            try
            {
                // Logs only changes made in our grid.
                if (__instance.ViewComponent == null || __instance.ViewComponent.ID != GridId) return;
                string what = stack == null || stack.IsEmpty() || stack.itemValue.ItemClass == null
                    ? "emptied" : stack.itemValue.ItemClass.Name;
                ItemStack cur = __instance.CurrentItem;
                string on = cur != null && cur.itemValue != null && cur.itemValue.ItemClass != null
                    ? cur.itemValue.ItemClass.Name : "?";
                Say("row slot " + slotNumber + " on " + on + ": " + what);
            }
            catch { }
        }

        // "mzslotrole": the localized role of a cell in our grid.
        public static void PostBinding(XUiC_BasePartStack __instance, ref string value, string bindingName, ref bool __result)
        {
            // Every part stack asked for "mzslotrole" gets an answer; cells outside our grid get
            // an empty string.
            if (bindingName != "mzslotrole") return;
            try
            {
                __result = true;
                value = "";
                if (!(__instance is XUiC_ItemCosmeticStack) || !InMzGrid(__instance)) return;
                int slot = __instance.SlotNumber;
                // Roles follow slot parity: slots 0 and 1 take the first colour and finish keys,
                // and every later slot the "2" keys.
                string key = (slot & 1) == 0
                    ? (slot < 2 ? "mzPaintSlotColour" : "mzPaintSlotColour2")
                    : (slot < 2 ? "mzPaintSlotFinish" : "mzPaintSlotFinish2");
                value = Localization.Get(key);
            }
            catch { }
        }
    }
}
