/*
 * Hides crafting recipes from the Core's recipes.xml that no other installed mod appears to use.
 * Tick runs the filter once for each new World after a primary player exists, then calls
 * MzMechBench.Ensure. Scan collects the candidate recipe names, plus the set of names found in
 * other mods' config text or implied by their airWeapons lists. Apply removes the candidates that
 * Keep rejects, both from CraftingManager's recipe list and from its non-scrapable list. A
 * PellavioAmmoAll.txt file in the Core folder turns the filter off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace BriteNor {
    public static class MzAmmoAware {
        static bool patched;
        /// <summary>
        /// Only sets the patched flag; repeated calls return early.
        /// </summary>
        public static void Boot() {
            if (patched) {
                return;
            }
            patched = true;
        }
        /// <summary>
        /// Compared by reference. A null World clears it, so the next World that appears is
        /// filtered again.
        /// </summary>
        static object lastWorld;
        public static void Tick() {
            GameManager g = GameManager.Instance;
            if (g == null) {
                return;
            }
            World w = g.World;
            if (w == null) {
                lastWorld = null;
                return;
            }
            if (w == lastWorld || w.GetPrimaryPlayer() == null) {
                return;
            }
            lastWorld = w;
            PostInit();
            MzMechBench.Ensure();
        }
        /// <summary>
        /// Names that are never treated as candidates, so those recipes are never hidden.
        /// </summary>
        static bool Skip(string n) {
            return n == "mzEVBatteryCell" || n == "mzMechBench" || n == "mzAviationBench"
                || n.StartsWith("mzPaint", StringComparison.Ordinal) || n.StartsWith("mzFinish", StringComparison.Ordinal);
        }
        static bool Scan(string ignore, out HashSet<string> cand, out HashSet<string> used, out int mods, out string why) {
            cand = new HashSet<string>(StringComparer.Ordinal);
            used = new HashSet<string>(StringComparer.Ordinal);
            mods = 0;
            why = "";
            // The Core folder is taken to be the directory that holds this assembly.
            string mcRoot = Path.GetDirectoryName(typeof(MzAmmoAware).Assembly.Location);
            if (string.IsNullOrEmpty(mcRoot) || !Directory.Exists(mcRoot)) {
                why = "Core folder not found, all recipes stay";
                return false;
            }
            if (File.Exists(Path.Combine(mcRoot, "PellavioAmmoAll.txt"))) {
                why = "all shown (PellavioAmmoAll.txt)";
                return false;
            }
            string recipes = Path.Combine(Path.Combine(mcRoot, "Config"), "recipes.xml");
            if (!File.Exists(recipes)) {
                why = recipes + " not found, all recipes stay";
                return false;
            }
            // Candidate names are read with a regex on recipe tags, so a name is only found when
            // name is the first attribute after <recipe.
            foreach (Match mt in Regex.Matches(File.ReadAllText(recipes), "<recipe\\s+name=\"([^\"]+)\"")) {
                string n = mt.Groups[1].Value;
                if (!Skip(n)) {
                    cand.Add(n);
                }
            }
            if (cand.Count == 0) {
                why = "no ammunition recipes in the Core's recipes.xml";
                return false;
            }
            // Trailing separators are trimmed so the Core's own folder is recognised and skipped
            // either way. ignore skips any mod whose folder name contains it, case-insensitively.
            string mine = Path.GetFullPath(mcRoot).TrimEnd('\\', '/');
            foreach (Mod m in ModManager.GetLoadedMods()) {
                if (m == null || string.IsNullOrEmpty(m.Path)) {
                    continue;
                }
                if (string.Equals(Path.GetFullPath(m.Path).TrimEnd('\\', '/'), mine, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                if (!string.IsNullOrEmpty(ignore) && Path.GetFileName(m.Path.TrimEnd('/','\\')).IndexOf(ignore, StringComparison.OrdinalIgnoreCase) >= 0) {
                    continue;
                }
                var sb = new StringBuilder();
                try {
                    string cdir = Path.Combine(m.Path, "Config");
                    if (Directory.Exists(cdir)) {
                        foreach (string f in Directory.GetFiles(cdir, "*.xml")) {
                            sb.Append(File.ReadAllText(f)).Append('\n');
                        }
                    }
                    foreach (string vf in new[] { Path.Combine(m.Path, "PellavioVehicle.txt"), Path.Combine(cdir, "PellavioVehicle.txt") }) {
                        if (File.Exists(vf)) {
                            sb.Append(File.ReadAllText(vf)).Append('\n');
                        }
                    }
                } catch {
                    continue;
                }
                string text = sb.ToString();
                if (text.Length == 0) {
                    continue;
                }
                int before = used.Count;
                // A candidate counts as used when its name appears anywhere in the text as a plain
                // ordinal substring.
                foreach (string c in cand) {
                    if (text.IndexOf(c, StringComparison.Ordinal) >= 0) {
                        used.Add(c);
                    }
                }
                // An airWeapons property lists weapon ids such as '12, 27'. Each id already in
                // MzAirWeapons that has an item name marks that item as used.
                foreach (Match mt in Regex.Matches(text, "name=\"airWeapons\"\\s+value=\"([^\"]*)\"")) {
                    foreach (string t in mt.Groups[1].Value.Split(',')) {
                        int id;
                        if (int.TryParse(t.Trim(), out id)) {
                            MzAirWeapon w = MzAirWeapons.Get(id);
                            if (w != null && !string.IsNullOrEmpty(w.item)) {
                                used.Add(w.item);
                            }
                        }
                    }
                }
                // mods counts only mods that added at least one new name, so a mod using only
                // names found earlier is not counted.
                if (used.Count > before) {
                    mods++;
                }
            }
            return true;
        }
        /// <summary>
        /// Keeps a name that equals a used name, or is a prefix or an extension of one. With
        /// mzAmmo50BMG used, both mzAmmo50BMGBundle and mzAmmo50 are kept.
        /// </summary>
        static bool Keep(string n, HashSet<string> used) {
            foreach (string u in used) {
                if (n == u || n.StartsWith(u, StringComparison.Ordinal) || u.StartsWith(n, StringComparison.Ordinal)) {
                    return true;
                }
            }
            return false;
        }
        public static void PostInit() {
            // A null ignore means no mod is skipped by folder name.
            Apply(null);
        }
        static void Apply(string ignore) {
            try {
                HashSet<string> cand, used;
                int mods;
                string why;
                if (!Scan(ignore, out cand, out used, out mods, out why)) {
                    Log.Out("[PellavioCore] ammo recipes: " + why);
                    return;
                }
                int removed = 0;
                int kept = 0;
                var list = CraftingManager.recipes;
                if (list == null) {
                    return;
                }
                var named = new List<string>();
                // Walks backwards so RemoveAt does not shift entries still to be visited. A name
                // may occur in several recipes, and named records it once.
                for (int i = list.Count - 1; i >= 0; i--) {
                    string n = list[i] != null ? list[i].GetName() : null;
                    if (n == null || !cand.Contains(n)) {
                        continue;
                    }
                    if (Keep(n, used)) {
                        kept++;
                        continue;
                    }
                    list.RemoveAt(i);
                    removed++;
                    if (!named.Contains(n)) {
                        named.Add(n);
                    }
                }
                int removedScrap = 0;
                // nonScrapableRecipes is a private field read by reflection; matching candidates
                // get the same removal there.
                var sField = AccessTools.Field(typeof(CraftingManager), "nonScrapableRecipes");
                var sList = sField != null ? sField.GetValue(null) as List<Recipe> : null;
                if (sList != null) {
                    for (int i = sList.Count - 1; i >= 0; i--) {
                        string n = sList[i] != null ? sList[i].GetName() : null;
                        if (n != null && cand.Contains(n) && !Keep(n, used)) {
                            sList.RemoveAt(i);
                            removedScrap++;
                        }
                    }
                } else if (removed > 0) {
                    Log.Warning("[PellavioCore] ammo recipes: the crafting window's recipe list was not found, hidden recipes may still show");
                }
                named.Sort();
                Log.Out("[PellavioCore] ammo recipes: " + kept + " kept for " + mods + " installed mod(s) that use them, "
                    + removed + " hidden (" + removedScrap + " in the crafting window; no installed mod uses that ammunition; PellavioAmmoAll.txt in the Core folder shows all)" + (named.Count > 0 ? ": " + string.Join(" ", named.ToArray()) : ""));
            } catch (Exception e) {
                Log.Warning("[PellavioCore] ammo recipe filter failed, all recipes stay: " + e.Message);
            }
        }
    }
}
