/*
 * Redirects the fuel item that a vehicle reports. Boot installs a Harmony postfix once, and
 * PostFuelItem then rewrites the game's result on every call. The fuelItem property is checked
 * first, then the electric list. A replacement is applied only when that item exists. The warned
 * and logged sets keep each message to a single line per item, per vehicle name or per exception
 * type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace BriteNor
{
    /// <summary>
    /// EV battery cell. Harmony postfix on the game method that resolves
    /// the fuel item: a non-empty fuelItem property in the vehicle
    /// properties wins, the listed electric vehicles fall back to the cell.
    /// Unknown items are reported once and the game's fuel item is kept.
    /// </summary>
    public static class MzEvCharge
    {
        /// <summary>
        /// Item name used for listed vehicles that have no fuelItem property of their own.
        /// </summary>
        public const string Cell = "mzEVBatteryCell";

        /// <summary>
        /// Names are matched case-insensitively, so "MzHyperB95" also counts. A vehicle's own
        /// fuelItem property still takes precedence over being on this list.
        /// </summary>
        public static readonly HashSet<string> Electric = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "mzporschemissionr", "mzhyperb95", "mzsupersu7ultra",
            "mzlamboferzor", "mzbuggyscifi",
            "mzutvgem", "mzutvclubcar"
        };

        private static bool patched;
        private static readonly HashSet<string> warned = new HashSet<string>();
        private static readonly HashSet<string> logged = new HashSet<string>();

        public static void Boot()
        {
            // The flag is set before patching, so a patch that throws is not retried on a later
            // Boot call.
            if (patched)
                return;
            patched = true;
            try
            {
                new Harmony("pellavio.evcharge.Core").Patch(
                    AccessTools.Method(typeof(Vehicle), "GetFuelItem"),
                    postfix: new HarmonyMethod(typeof(MzEvCharge)
                        .GetMethod("PostFuelItem")));
                Log.Out("[PellavioCore] EV battery cells: on (" +
                    Electric.Count + " electric vehicles; any vehicle with a fuelItem property)");
            }
            catch (Exception e)
            {
                Log.Warning("[PellavioCore] EV battery cell hook not applied " +
                    "(vehicles keep gas): " + e.Message);
            }
        }

        public static void PostFuelItem(Vehicle __instance, ref string __result)
        {
            try
            {
                // An empty game result means the vehicle takes no fuel, so it is left unchanged.
                if (string.IsNullOrEmpty(__result) || __instance == null)
                    return;
                string want = null;
                DynamicProperties dp = __instance.Properties;
                if (dp != null && dp.Values.ContainsKey("fuelItem"))
                    want = dp.Values["fuelItem"];
                if (string.IsNullOrEmpty(want) && __instance.vehicleName != null &&
                    Electric.Contains(__instance.vehicleName))
                    want = Cell;
                // Nothing was chosen, or the choice already matches the game's item, so there is
                // nothing to replace.
                if (string.IsNullOrEmpty(want) || want == __result)
                    return;
                ItemValue iv = ItemClass.GetItem(want, false);
                // An item whose type is 0 is treated as missing, the same as null.
                if (iv == null || iv.type == 0)
                {
                    if (warned.Add(want))
                        Log.Warning("[PellavioCore] fuel item '" + want +
                            "' (vehicle " + __instance.vehicleName +
                            ") does not exist: the vehicle keeps " + __result);
                    return;
                }
                __result = want;
                if (logged.Add(__instance.vehicleName))
                    Log.Out("[PellavioCore] " + __instance.vehicleName +
                        " is charged with " + want);
            }
            catch (Exception e)
            {
                // Exceptions are keyed by type name with a '!' prefix, so they share the warned
                // set without colliding with item names.
                if (warned.Add("!" + e.GetType().Name))
                    Log.Warning("[PellavioCore] EV battery cell: " + e.Message);
            }
        }
    }
}
