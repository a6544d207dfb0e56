/*
 * Keeps the two workbench recipes, mzMechBench (the mechanic's bench) and mzAviationBench, in the
 * game's recipe list. Boot reads their definitions once from the add-on's own Config/recipes.xml
 * (count and craft area; count 1 and no area when the file lacks one). Ensure runs once per new
 * world, right after MzAmmoAware's filter: a bench whose recipe the list lacks is built from its
 * definition and added back (one left out of the crafting window's list goes back there), a
 * bench whose item does not exist is reported as not craftable, and one line tells what was done. Both catch their own errors, since their callers have no try.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using HarmonyLib;

namespace BriteNor
{
    public static class MzMechBench
    {
        class Def
        {
            public string name;
            public int count = 1;
            public string area;
        }

        static readonly Def[] Benches = { new Def { name = "mzMechBench" }, new Def { name = "mzAviationBench" } };
        static bool booted;

        public static void Boot()
        {
            if (booted) return;
            booted = true;
            try
            {
                string root = Path.GetDirectoryName(typeof(MzMechBench).Assembly.Location);
                string file = string.IsNullOrEmpty(root) ? null : Path.Combine(Path.Combine(root, "Config"), "recipes.xml");
                if (file == null || !File.Exists(file))
                {
                    Log.Warning("[PellavioCore] benches: " + (file ?? "Config/recipes.xml") + " not found, the bench recipes use count 1");
                    return;
                }
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                int found = 0;
                foreach (XmlElement r in doc.GetElementsByTagName("recipe"))
                {
                    foreach (Def d in Benches)
                    {
                        if (r.GetAttribute("name") != d.name) continue;
                        int n;
                        if (int.TryParse(r.GetAttribute("count"), out n) && n > 0) d.count = n;
                        string a = r.GetAttribute("craft_area");
                        d.area = a.Length > 0 ? a : null;
                        found++;
                    }
                }
                if (found < Benches.Length) Log.Warning("[PellavioCore] benches: only " + found + " of " + Benches.Length + " bench recipes in " + file);
            }
            catch (Exception e) { Log.Warning("[PellavioCore] benches: recipes.xml not read: " + e.Message); }
        }

        public static void Ensure()
        {
            try
            {
                Boot();
                List<Recipe> list = CraftingManager.recipes;
                if (list == null)
                {
                    Log.Warning("[PellavioCore] benches: the game has no recipe list yet");
                    return;
                }
                // The crafting window's own list (private, read as MzAmmoAware reads it): a recipe
                // missing there is in the game but cannot be crafted.
                var wField = AccessTools.Field(typeof(CraftingManager), "nonScrapableRecipes");
                List<Recipe> window = wField != null ? wField.GetValue(null) as List<Recipe> : null;
                var back = new List<string>();
                var shown = new List<string>();
                var missing = new List<string>();
                foreach (Def d in Benches)
                {
                    ItemValue iv = ItemClass.GetItem(d.name, false);
                    // Without its item a bench cannot be crafted, and a recipe for it would be
                    // empty.
                    if (iv == null || iv.type == 0)
                    {
                        missing.Add(d.name);
                        continue;
                    }
                    Recipe have = null;
                    foreach (Recipe r in list)
                    {
                        if (r != null && r.GetName() == d.name) { have = r; break; }
                    }
                    if (have == null)
                    {
                        Recipe add = new Recipe();
                        add.itemValueType = iv.type;
                        add.count = d.count;
                        add.craftingArea = d.area;
                        CraftingManager.AddRecipe(add);
                        back.Add(d.name);
                    }
                    else if (window != null && !window.Contains(have))
                    {
                        window.Add(have);
                        shown.Add(d.name);
                    }
                }
                Log.Out("[PellavioCore] benches: " + (Benches.Length - missing.Count) + " of " + Benches.Length + " craftable"
                    + (back.Count > 0 ? ", put back in the recipe list: " + string.Join(" ", back.ToArray()) : "")
                    + (shown.Count > 0 ? ", put back in the crafting window: " + string.Join(" ", shown.ToArray()) : "")
                    + (missing.Count > 0 ? ", no such item: " + string.Join(" ", missing.ToArray()) : ""));
            }
            catch (Exception e) { Log.Warning("[PellavioCore] benches: " + e.Message); }
        }
    }
}
